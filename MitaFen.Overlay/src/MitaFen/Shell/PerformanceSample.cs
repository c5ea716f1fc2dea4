using System;
using System.Collections.Generic;
using MitaFen.Core;

namespace MitaFen.Shell;

/// <summary>
/// One reading of the system load for the wrist. A metric without a value carries the reason
/// instead.
/// </summary>
internal sealed record PerformanceSample(DateTime SampledAt, string GpuName, IReadOnlyDictionary<WristMetric, double> Values, IReadOnlyDictionary<WristMetric, string> Reasons)
{
    internal double? ValueOf(WristMetric metric) => Values.TryGetValue(metric, out var value) ? value : null;

    internal string UnavailableReason(WristMetric metric) => Reasons.TryGetValue(metric, out var reason) ? reason : string.Empty;
}
