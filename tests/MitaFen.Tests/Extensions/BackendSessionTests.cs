using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Tests.Extensions;

public sealed class BackendSessionTests
{
    [Fact]
    public async Task ABackendThatNeverAnswersIsEndedAndTheRequestTimesOut()
    {
        var root = Directory.CreateTempSubdirectory("backend-").FullName;
        File.WriteAllText(Path.Combine(root, "backend"), "#!/bin/sh\nsleep 30\n");
        File.SetUnixFileMode(Path.Combine(root, "backend"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using var session = new BackendEventSession(root, new BackendEntry("backend", [], TimeoutMs: 300), (_, _) => Task.CompletedTask);
        // The job ends the child when the session stops it, so the stop does not wait out its own
        // bound and the caller sees the backend's timeout.
        var error = await Assert.ThrowsAsync<TimeoutException>(() => session.RequestAsync("media.state", ExtensionJson.Empty, CancellationToken.None).AsTask());
        Assert.Equal("backend_timeout", error.Message);
    }
}
