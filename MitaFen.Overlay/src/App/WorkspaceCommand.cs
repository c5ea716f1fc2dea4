using System;

namespace App;

/// <summary>
/// A preset or workspace operation on the workspace Id. ExpectedName is the name the sender last
/// saw; Name is the new name, where the operation takes one.
/// </summary>
internal sealed record WorkspaceCommand(string Operation, Guid Id, string ExpectedName, string Name);
