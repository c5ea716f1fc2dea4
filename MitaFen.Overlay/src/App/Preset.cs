using System;

namespace App;

/// <summary>
/// One saved workspace as the preset list shows it. Id is the workspace's id.
/// </summary>
internal sealed record Preset(Guid Id, string Name, int Windows, bool Active);
