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

    // Answers open with ready and every watch with success, logging each watch's topics to
    // "watches"; given "silent", it answers open and then nothing.
    private const string Backend = """
        #!/bin/sh
        frame() { len=$(head -c 4 | od -An -tu4 | tr -d ' '); [ -n "$len" ] && head -c "$len"; }
        send() { printf "\\$(printf %o ${#1})\\000\\000\\000%s" "$1"; }
        session=$(frame | sed 's/.*"sessionId":"\([^"]*\)".*/\1/')
        send "{\"kind\":\"ready\",\"sessionId\":\"$session\"}"
        [ "$1" = silent ] && exec sleep 30
        while body=$(frame) && [ -n "$body" ]; do
          echo "$body" | sed 's/.*"topics":\(\[[^]]*\]\).*/\1/' >> watches
          id=$(echo "$body" | sed 's/.*"request":{"id":"\([^"]*\)".*/\1/')
          send "{\"kind\":\"response\",\"sessionId\":\"$session\",\"response\":{\"id\":\"$id\",\"success\":true,\"data\":{}}}"
        done
        """;

    private static string Root()
    {
        var root = Directory.CreateTempSubdirectory("backend-").FullName;
        File.WriteAllText(Path.Combine(root, "backend"), Backend + "\n");
        File.SetUnixFileMode(Path.Combine(root, "backend"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return root;
    }

    [Fact]
    public async Task ASecondSubscriptionWatchesTheTopicsOfBoth()
    {
        var root = Root();
        await using var session = new BackendEventSession(root, new BackendEntry("backend", [], TimeoutMs: 5000), (_, _) => Task.CompletedTask);
        await using var first = await session.SubscribeAsync(["media.state"], CancellationToken.None);
        await using var second = await session.SubscribeAsync(["media.volume"], CancellationToken.None);
        // Each watch replaces the backend's whole set, so the second one carries both topics.
        Assert.Equal("[\"media.state\",\"media.volume\"]", File.ReadAllLines(Path.Combine(root, "watches"))[^1]);
    }

    [Fact]
    public async Task AWatchThatIsNeverAnsweredTimesOutInsteadOfHanging()
    {
        var session = new BackendEventSession(Root(), new BackendEntry("backend", ["silent"], TimeoutMs: 300), (_, _) => Task.CompletedTask);
        var error = await Assert.ThrowsAsync<TimeoutException>(() => session.SubscribeAsync(["media.state"], CancellationToken.None).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("backend_timeout", error.Message);
        await session.DisposeAsync();
    }
}
