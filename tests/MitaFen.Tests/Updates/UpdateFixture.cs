using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MitaFen.UpdateCore;

namespace MitaFen.Tests.Updates;

/// <summary>
/// A temporary folder, a signing key made for the test, and builders for signed packages and
/// release listings.
/// </summary>
internal sealed class UpdateFixture : IDisposable
{
    private static readonly string[] Required = [UpdatePaths.MainExe, "MitaFen.Overlay.dll",
        "MitaFen.Overlay.runtimeconfig.json", UpdatePaths.UpdaterExe, "updater/MitaFen.Updater.dll",
        "updater/MitaFen.Updater.runtimeconfig.json"];
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly string Root = Directory.CreateTempSubdirectory("update-tests-").FullName;

    public UpdateTrust Trust => new(key.ExportSubjectPublicKeyInfoPem());
    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
    public byte[] Sign(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>
    /// The required files of one build, each holding its path and version, its version.json, and
    /// the extra files given.
    /// </summary>
    public static Dictionary<string, byte[]> Build(int sequence, params string[] extra)
    {
        var files = Required.Concat(extra).ToDictionary(path => path, path => Encoding.UTF8.GetBytes(path + " " + sequence));
        files["version.json"] = JsonSerializer.SerializeToUtf8Bytes(
            new { version = "1." + sequence, buildId = BuildId(sequence), sequence, channel = "alpha" });
        return files;
    }

    public static string BuildId(int sequence) => "build-" + sequence.ToString("0000");
    public static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    public static PackageFile[] Describe(Dictionary<string, byte[]> files) =>
        files.Select(pair => new PackageFile(pair.Key, pair.Value.Length, Hash(pair.Value))).ToArray();

    /// <summary>
    /// Writes a signed full package; the entries are written from `content`, which defaults to the
    /// declared files, so a test can swap one entry's bytes after signing.
    /// </summary>
    public string Package(Dictionary<string, byte[]> files, Dictionary<string, byte[]>? content = null)
    {
        var version = JsonSerializer.Deserialize<JsonElement>(files["version.json"]);
        var manifest = new PackageManifest
        {
            Version = version.GetProperty("version").GetString()!, BuildId = version.GetProperty("buildId").GetString()!,
            Sequence = version.GetProperty("sequence").GetInt64(), Files = Describe(files),
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateJson.Options);
        var zip = Path.Combine(Dir("packages"), manifest.BuildId + "-" + Guid.NewGuid().ToString("N") + "-full.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        void Add(string name, byte[] data) { using var stream = archive.CreateEntry(name).Open(); stream.Write(data); }
        Add(UpdatePaths.ManifestName, json);
        Add(UpdatePaths.SignatureName, Sign(json));
        foreach (var (path, data) in content ?? files) Add(path, data);
        return zip;
    }

    public static void AssertInstalled(string installation, Dictionary<string, byte[]> files)
    {
        foreach (var (path, data) in files) Assert.Equal(data, File.ReadAllBytes(Path.Combine(installation, path)));
    }

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Records what the transaction asks of the application; the start check returns StartResult.
/// </summary>
internal sealed class TestLifecycle : IUpdateLifecycle
{
    public bool StartResult = true, FailStopStarted, Restored, StartedWithToken;
    public int Stops;

    public Task StopAsync(string installation, CancellationToken cancellation)
    {
        Stops++;
        return Task.CompletedTask;
    }

    public Task<bool> StartAndCheckAsync(string installation, string token, CancellationToken cancellation)
    {
        // The new version passes the start gate only with the journal's token.
        Environment.SetEnvironmentVariable("VRDH_UPDATE_TOKEN", token);
        StartedWithToken = UpdateTransaction.StartupAllowed(installation);
        Environment.SetEnvironmentVariable("VRDH_UPDATE_TOKEN", null);
        StartedWithToken &= !UpdateTransaction.StartupAllowed(installation);
        return Task.FromResult(StartResult);
    }

    public Task StopStartedAsync() => FailStopStarted ? Task.FromException(new IOException("stop failed")) : Task.CompletedTask;
    public void StartRestored(string installation) => Restored = true;
}

/// <summary>
/// Serves fixed responses by URL, as GitHub would, and 404 for anything else.
/// </summary>
internal sealed class ReleaseServer : HttpMessageHandler
{
    public const string Listing = "https://api.github.com/repos/" + GithubUpdates.Repository + "/releases?per_page=100&page=1";
    public readonly Dictionary<string, byte[]> Responses = new();
    private readonly List<object> releases = [];

    /// <summary>
    /// Publishes a signed release.json with its assets under the release's download prefix and
    /// adds the release to the listing.
    /// </summary>
    public ReleaseManifest Publish(UpdateFixture fixture, int sequence, int baseSequence, byte[] full, long deltaLength = 0)
    {
        var prefix = "https://github.com/" + GithubUpdates.Repository + "/releases/download/v" + sequence + "/";
        var manifest = new ReleaseManifest
        {
            Version = "1." + sequence, BuildId = UpdateFixture.BuildId(sequence), Sequence = sequence,
            BaseBuildId = UpdateFixture.BuildId(baseSequence), Full = new("full-" + sequence + ".zip", full.Length, UpdateFixture.Hash(full)),
            Delta = deltaLength > 0 ? new("delta-" + sequence + ".zip", deltaLength, UpdateFixture.Hash([1])) : null,
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateJson.Options);
        var assets = new List<object>();
        void Asset(string name, byte[] data, long? size = null)
        {
            Responses[prefix + name] = data;
            assets.Add(new { name, size = size ?? data.Length, browser_download_url = prefix + name });
        }
        Asset("release.json", json);
        Asset("release.json.sig", fixture.Sign(json));
        Asset(manifest.Full.Name, full);
        if (manifest.Delta is { } delta) Asset(delta.Name, [], delta.Length);
        releases.Add(new { draft = false, published_at = $"2026-10-{sequence:00}T00:00:00Z", body = "notes " + sequence, assets });
        Responses[Listing] = JsonSerializer.SerializeToUtf8Bytes(releases);
        return manifest;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
        Task.FromResult(Responses.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}
