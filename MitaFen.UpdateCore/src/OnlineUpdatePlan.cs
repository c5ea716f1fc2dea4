namespace MitaFen.UpdateCore;

/// <summary>
/// What PlanOnlineAsync chose for one installed build and one target: the delta steps to apply,
/// oldest first, or no steps, which means the full package.
/// </summary>
public sealed class OnlineUpdatePlan
{
    internal OnlineUpdatePlan(InstalledBuild current, AvailableUpdate target, AvailableUpdate[] steps)
    {
        Current = current;
        Target = target;
        Steps = steps;
    }

    public InstalledBuild Current { get; }
    public AvailableUpdate Target { get; }
    public IReadOnlyList<AvailableUpdate> Steps { get; }
    public bool IsDelta => Steps.Count > 0;

    /// <summary>
    /// The summed delta sizes of the chain, or the full package size when there is no chain.
    /// </summary>
    public long DownloadBytes => IsDelta ? Steps.Sum(step => step.Manifest.Delta!.Length) : Target.Manifest.Full.Length;
}
