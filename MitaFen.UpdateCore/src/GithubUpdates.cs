/*
 * Finds, plans and downloads signed updates from a GitHub releases repository, then builds a
 * staged copy of the installation from them. ReleasesAsync lists releases through the REST API, or
 * through the public Atom feed when the API refuses with 403 or 429, and yields only manifests
 * that verify and match this product, architecture and channel. PlanOnlineAsync walks delta
 * manifests backward from the target to the installed build. PrepareOnlineAsync then applies that
 * chain, or the full package if there is no chain or the chain fails. Every download is bounded by
 * its declared length and checked against its SHA-256 before it is moved into place.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace MitaFen.UpdateCore;

public sealed class GithubUpdates : IDisposable
{
    /// <summary>
    /// Owner/name of the release repository, used to build the API, feed and download URLs;
    /// AssetUrl and ReadPublicFeedAsync repeat this path as literals, so changing it means changing
    /// those checks too.
    /// </summary>
    public const string Repository = "symelio/MitaFen-Releases";
    public const string ReleasesPage = "https://github.com/" + Repository + "/releases";
    private readonly HttpClient http;
    private readonly UpdateTrust trust;
    /// <summary>
    /// Longest wait for the response headers or for any single read block in DownloadAsync before
    /// the download is treated as stalled.
    /// </summary>
    private readonly TimeSpan downloadIdleTimeout;

    /// <summary>
    /// Produces the ordered delta steps from the installed build to the target, or a plan with no
    /// steps when only the full package can be used.
    /// </summary>
    public async Task<OnlineUpdatePlan> PlanOnlineAsync(AvailableUpdate target, InstalledBuild current, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Development builds, builds without an id, a change of channel and targets that are not
        // newer always get no steps.
        if (current.Development || current.BuildId.Length == 0 || current.Channel != target.Manifest.Channel ||
            target.Manifest.Sequence <= current.Sequence)
            return new OnlineUpdatePlan(current, target, []);
        // A backward walk through public release manifests. Each link must
        // name its parent exactly; every step is later signature/hash verified.
        var known = new Dictionary<string, AvailableUpdate>(StringComparer.Ordinal) { [target.Manifest.BuildId] = target };
        // The target alone can already complete the chain when its own base is the installed
        // build, so no network listing is needed.
        var exact = Chain(current, target, known);
        if (exact != null) return new OnlineUpdatePlan(current, target, exact);
        try
        {
            // Each candidate newer than the installed build and older than the target is added as
            // soon as it is read, and the chain is retried after each one, so the listing stops as
            // soon as a complete chain appears.
            await foreach (var candidate in ReleasesAsync(current.Channel, cancellation))
            {
                if (candidate.Manifest.Sequence <= current.Sequence || candidate.Manifest.Sequence >= target.Manifest.Sequence) continue;
                // TryAdd keeps the first manifest seen for a build id; later duplicates are
                // ignored.
                known.TryAdd(candidate.Manifest.BuildId, candidate);
                exact = Chain(current, target, known);
                if (exact != null) return new OnlineUpdatePlan(current, target, exact);
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or HttpRequestException or JsonException or InvalidDataException)
        {
            // A failure caused by the caller's own cancellation is still raised; any other listing
            // failure ends in the empty plan below.
            cancellation.ThrowIfCancellationRequested();
            // Full is the fallback when the enumeration fails.
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
        return new OnlineUpdatePlan(current, target, []);
    }

    // Returns the ordered delta steps, an empty array when no usable chain
    // exists, or null when a parent release is not known yet.
    private static AvailableUpdate[]? Chain(InstalledBuild current, AvailableUpdate target, Dictionary<string, AvailableUpdate> known)
    {
        // The steps are collected from the target backward and reversed at the end, so the first
        // step applies to the installed build.
        var steps = new List<AvailableUpdate>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var step = target;
        // Running sum of delta sizes. The chain is rejected once it would reach the full package
        // size. For example, with a full package of 100 and deltas of 30, 20 and 10 walking
        // backward, the checks are 30<100, 20<70 and 10<50, so the chain is kept at a total of 60.
        long bytes = 0;
        while (true)
        {
            var manifest = step.Manifest;
            var delta = manifest.Delta;
            // The seen set stops a cycle of base ids. Any step that is malformed, in another
            // channel, not newer than the installed build or without a delta gives an empty array,
            // which ends planning because the caller then returns a full plan.
            if (!seen.Add(manifest.BuildId) || manifest.Schema != 1 || manifest.Product != "MitaFen" || manifest.Architecture != "win-x64" ||
                manifest.Channel != current.Channel || manifest.Sequence <= current.Sequence ||
                delta == null || step.DeltaUrl == null || manifest.BaseBuildId.Length == 0 || delta.Length <= 0 ||
                !UpdateTrust.IsHash(delta.Sha256) || delta.Length >= target.Manifest.Full.Length - bytes)
                return [];
            bytes += delta.Length;
            steps.Add(step);
            if (manifest.BaseBuildId == current.BuildId)
            {
                steps.Reverse();
                return steps.ToArray();
            }
            // A null result tells PlanOnlineAsync to keep reading releases until the parent
            // appears.
            if (!known.TryGetValue(manifest.BaseBuildId, out var parent)) return null;
            // Sequences must fall strictly at each step toward the installed build; together with
            // the range filter in the caller, this bounds the walk.
            if (parent.Manifest.Sequence >= manifest.Sequence) return [];
            step = parent;
        }
    }

    /// <summary>
    /// Applies each delta in turn. Each output directory becomes the source for the next step, and
    /// only the last one is moved to stage.
    /// </summary>
    private async Task<PackageManifest> PrepareDeltaChainAsync(OnlineUpdatePlan plan, string installation, string work, string stage,
        IProgress<UpdateProgress>? progress, CancellationToken cancellation)
    {
        var package = new UpdatePackage(trust);
        // A fresh directory per run keeps concurrent or leftover runs apart; it and everything in
        // it are removed in the finally block.
        var temporary = Path.Combine(work, "delta-chain-" + Guid.NewGuid().ToString("N")); UpdatePaths.NoLinks(temporary); Directory.CreateDirectory(temporary);
        var source = installation;
        long downloaded = 0;
        // Stays null when the plan has no steps, and the final check then rejects the chain.
        PackageManifest result = null!;
        try
        {
            for (var index = 0; index < plan.Steps.Count; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var step = plan.Steps[index];
                var asset = step.Manifest.Delta!;
                var zip = Path.Combine(temporary, "delta.zip"); var next = Path.Combine(temporary, "stage-" + index);
                void ChildProgress(UpdateProgress p)
                {
                    if (progress != null)
                    {
                        // Per-file download progress is shifted by the bytes of earlier steps. For
                        // example, 30 done before this step plus 5 of this file reports 35 against
                        // the plan total.
                        var report = p.IsDownload ? p with { Completed = downloaded + p.Completed, Total = plan.DownloadBytes } : p;
                        progress.Report(report);
                    }
                }
                await DownloadAsync(step.DeltaUrl!, asset, zip, new ChainProgress(ChildProgress), cancellation);
                var inspected = package.Inspect(zip, local: false);
                // The package's own metadata must match the signed release manifest field by
                // field, so a package swapped between releases is refused.
                if (inspected.Kind != "delta" || inspected.BuildId != step.Manifest.BuildId ||
                    inspected.BaseBuildId != step.Manifest.BaseBuildId || inspected.Sequence != step.Manifest.Sequence ||
                    inspected.Channel != step.Manifest.Channel || inspected.Version != step.Manifest.Version)
                    throw new InvalidDataException("下载包与发布清单不一致。");
                var label = $"正在逐步校验与合成差分更新 ({index + 1}/{plan.Steps.Count})...";
                progress?.Report(new UpdateProgress(label, 0, 0, false));
                void ComposeProgress(UpdateProgress p) => progress?.Report(p with { Stage = label });
                var composeProgress = new ChainProgress(ComposeProgress);
                result = await Task.Run(() => package.Prepare(zip, source, next, local: false, composeProgress, cancellation),
                    cancellation);
                // The previous intermediate directory is deleted once the next one exists; the
                // installation itself is never deleted here.
                if (source != installation) UpdatePaths.DeleteTree(source, temporary);
                source = next;
                File.Delete(zip);
                downloaded += asset.Length;
            }
            cancellation.ThrowIfCancellationRequested();
            // The last composed result must carry the target's build id, or the chain did not
            // reach the target.
            if (result == null || result.BuildId != plan.Target.Manifest.BuildId) throw new InvalidDataException("下载包与发布清单不一致。");
            Directory.Move(source, stage);
            return result;
        }
        finally { UpdatePaths.DeleteTree(temporary, work); }
    }
    /// <summary>
    /// Wraps a local function as an IProgress so that reports are passed on directly.
    /// </summary>
    private sealed class ChainProgress : IProgress<UpdateProgress>
    {
        private readonly Action<UpdateProgress> report;
        public ChainProgress(Action<UpdateProgress> report) => this.report = report;
        public void Report(UpdateProgress value) => report(value);
    }

    /// <summary>
    /// Without arguments, uses the production trust, a 60-second idle limit and a plain HttpClient;
    /// a handler can be supplied to control HTTP traffic.
    /// </summary>
    public GithubUpdates(UpdateTrust? trust = null, HttpMessageHandler? handler = null, TimeSpan? downloadIdleTimeout = null)
    {
        this.trust = trust ?? UpdateTrust.Production;
        this.downloadIdleTimeout = downloadIdleTimeout ?? TimeSpan.FromSeconds(60);
        http = handler == null ? new HttpClient() : new HttpClient(handler);
        // Total cap per request; the idle limit in DownloadAsync is the tighter bound while data
        // is flowing.
        http.Timeout = TimeSpan.FromMinutes(15);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MitaFen-Updater/1.0");
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
    }

    /// <summary>
    /// Returns the first release yielded, which is the most recently published verified match, or
    /// null when there is none.
    /// </summary>
    public async Task<AvailableUpdate?> CheckAsync(string channel, CancellationToken cancellation = default)
    {
        await foreach (var release in ReleasesAsync(channel, cancellation)) return release;
        return null;
    }

    /// <summary>
    /// Collects up to ten pages of 100 releases before yielding anything, then checks manifests
    /// from newest to oldest publication time.
    /// </summary>
    private async IAsyncEnumerable<AvailableUpdate> ReleasesAsync(string channel, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation)
    {
        var releases = new List<JsonElement>();
        for (var page = 1; page <= 10; page++)
        {
            var url = $"https://api.github.com/repos/{Repository}/releases?per_page=100&page={page}";
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
            if (response.StatusCode == HttpStatusCode.NotFound) throw new IOException("分发仓库尚未公开或尚未创建，可使用本地全量 ZIP。");
            // A rate-limit answer on any page drops the pages already read and yields only the
            // feed results.
            if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
            {
                // The API is rate limited: fall back to the public releases.atom
                // feed. Its assets still go through the signed-manifest checks.
                foreach (var update in await ReadPublicFeedAsync(channel, cancellation))
                    yield return update;
                yield break;
            }
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await ReadBounded(response.Content, 8 * 1024 * 1024, cancellation));
            var page20 = document.RootElement.EnumerateArray().ToArray();
            // Clone keeps each element usable after the page document is disposed at the end of
            // the loop iteration.
            releases.AddRange(page20.Select(r => r.Clone()));
            // A short page is the last one; a full tenth page means the list cannot be read
            // completely, so an error is raised instead of yielding a partial list.
            if (page20.Length < 100) break;
            if (page == 10) throw new IOException("发布列表过长，请在 GitHub 发布页面检查版本。");
        }
        // The timestamps are compared as ordinal strings, which for ISO 8601 text orders them in
        // time order.
        foreach (var release in releases.OrderByDescending(r => r.GetProperty("published_at").GetString(), StringComparer.Ordinal))
        {
            if (release.GetProperty("draft").GetBoolean()) continue;
            var assets = release.GetProperty("assets").EnumerateArray().ToArray();
            var manifest = assets.FirstOrDefault(a => a.GetProperty("name").GetString() == "release.json");
            var manifestSig = assets.FirstOrDefault(a => a.GetProperty("name").GetString() == "release.json.sig");
            // Releases missing either the manifest or its signature are skipped, not treated as
            // errors.
            if (manifest.ValueKind == JsonValueKind.Undefined || manifestSig.ValueKind == JsonValueKind.Undefined) continue;
            var mBytes = await GetSmallAsync(AssetUrl(manifest), 1024 * 1024, cancellation);
            var sig = await GetSmallAsync(AssetUrl(manifestSig), 4096, cancellation);
            var parsed = trust.Verify<ReleaseManifest>(mBytes, sig);
            // A verified manifest for another product, architecture or channel is skipped; a
            // matching one with invalid fields is an error.
            if (parsed.Schema != 1 || parsed.Product != "MitaFen" || parsed.Architecture != "win-x64" || parsed.Channel != channel) continue;
            if (parsed.Sequence <= 0 || parsed.BuildId.Length < 8 || !UpdateTrust.IsHash(parsed.Full.Sha256) || parsed.Full.Length <= 0)
                throw new InvalidDataException("发布清单无效。");
            yield return new AvailableUpdate(parsed,
                release.TryGetProperty("body", out var notes) ? notes.GetString() ?? "" : "",
                ReleasesPage,
                Asset(assets, parsed.Full),
                parsed.Delta == null ? null : Asset(assets, parsed.Delta));
        }
    }

    /// <summary>
    /// Accepts only https download URLs on github.com under this repository's download path with no
    /// user info, and returns the raw string that was checked.
    /// </summary>
    private static string AssetUrl(JsonElement asset)
    {
        var raw = asset.GetProperty("browser_download_url").GetString() ?? "";
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "github.com" ||
            !uri.AbsolutePath.StartsWith("/symelio/MitaFen-Releases/releases/download/", StringComparison.Ordinal) ||
            uri.UserInfo.Length > 0) throw new InvalidDataException("更新附件地址不属于分发仓库。");
        return raw;
    }

    // Every payload/delta still has to pass the signed-manifest and SHA-256
    // gates before staging; the feed is only a public discovery mechanism.
    private async Task<AvailableUpdate[]> ReadPublicFeedAsync(string channel, CancellationToken cancellation)
    {
        var document = await GetSmallAsync("https://github.com/" + Repository + "/releases.atom", 2 * 1024 * 1024, cancellation);
        using var stream = new MemoryStream(document);
        // DTD processing is prohibited and no resolver is set, so the feed cannot pull in external
        // entities.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var doc = XDocument.Load(reader);
        XNamespace ns = "http://www.w3.org/2005/Atom";
        var list = new List<AvailableUpdate>();
        // Only the first 20 feed entries are considered.
        foreach (var entry in doc.Root?.Elements(ns + "entry").Take(20) ?? Array.Empty<XElement>())
        {
            cancellation.ThrowIfCancellationRequested();
            var alternate = entry.Elements(ns + "link").FirstOrDefault(e => (string?)e.Attribute("rel") == "alternate")?.Attribute("href")?.Value;
            // The alternate link must be an https tag page of this repository with a non-empty tag
            // and no query or fragment; the tag becomes part of the download prefix.
            if (!Uri.TryCreate(alternate, UriKind.Absolute, out var releaseUri) || releaseUri.Scheme != "https" || releaseUri.Host != "github.com" ||
                releaseUri.UserInfo.Length != 0 || releaseUri.Query.Length != 0 || releaseUri.Fragment.Length != 0 ||
                !releaseUri.AbsolutePath.StartsWith("/symelio/MitaFen-Releases/releases/tag/", StringComparison.Ordinal) ||
                releaseUri.AbsolutePath.Length == "/symelio/MitaFen-Releases/releases/tag/".Length)
                throw new InvalidDataException("发布订阅包含非法版本地址。");
            var prefix = "https://github.com/" + Repository + "/releases/download/" + releaseUri.AbsolutePath["/symelio/MitaFen-Releases/releases/tag/".Length..] + "/";
            // Builds a download URL from a name in the signed manifest; names with path
            // separators, colons or dot segments are refused so the URL cannot leave the release's
            // download folder.
            string Asset(ReleaseAsset asset)
            {
                var name = asset.Name;
                if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name.Contains('\\') || name.Contains(':') || name is "." or ".." ||
                    !UpdateTrust.IsHash(asset.Sha256) || asset.Length <= 0 || asset.Length > 2147483648L)
                    throw new InvalidDataException("发布附件清单无效。");
                return prefix + Uri.EscapeDataString(name);
            }
            byte[] mBytes, sig;
            try
            {
                mBytes = await GetSmallAsync(prefix + "release.json", 1024 * 1024, cancellation);
                sig = await GetSmallAsync(prefix + "release.json.sig", 4096, cancellation);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { continue; }
            var parsed = trust.Verify<ReleaseManifest>(mBytes, sig);
            if (parsed.Schema != 1 || parsed.Product != "MitaFen" || parsed.Architecture != "win-x64" || parsed.Channel != channel) continue;
            if (parsed.Sequence <= 0 || parsed.BuildId.Length < 8) throw new InvalidDataException("发布清单无效。");
            var fullUrl = Asset(parsed.Full);
            var deltaUrl = parsed.Delta == null ? null : Asset(parsed.Delta);
            // Converts the HTML notes to text. Closing paragraph, list and heading tags and br
            // become newlines, list items become bullets, other tags are dropped and entities
            // decoded. For example, <ul><li>A</li><li>B</li></ul> becomes a bullet line for A and
            // one for B.
            var raw = System.Text.RegularExpressions.Regex.Replace((string?)entry.Element(ns + "content") ?? "", @"</(?:p|li|h[1-6])\s*>|<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            raw = System.Text.RegularExpressions.Regex.Replace(raw, @"<li(?:\s[^>]*)?>", "• ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var notes = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(raw, @"<[^>]*>", "")).Trim();
            list.Add(new AvailableUpdate(parsed, notes, releaseUri.AbsoluteUri, fullUrl, deltaUrl));
        }
        // The IOException falls within the exception filter in PlanOnlineAsync, so an empty feed
        // ends planning with the full-package fallback.
        if (list.Count <= 0) throw new IOException("GitHub 接口已限流，公开发布订阅中暂无兼容包。请稍后重试或导入全量 ZIP。");
        // Feed results are ordered by manifest sequence, not by publication time as in the API
        // path.
        return list.OrderByDescending(r => r.Manifest.Sequence).ToArray();
    }

    // Small release metadata may legitimately omit Content-Length over chunked
    // transfer. Read at most `limit` and stop as soon as one extra byte appears.
    private async Task<byte[]> GetSmallAsync(string url, int limit, CancellationToken cancellation)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        return await ReadBounded(response.Content, limit, cancellation);
    }

    /// <summary>
    /// A declared Content-Length above the limit is refused before any body is read; without one,
    /// the loop stops as soon as the total would exceed the limit.
    /// </summary>
    private static async Task<byte[]> ReadBounded(HttpContent content, int limit, CancellationToken cancellation)
    {
        if (content.Headers.ContentLength > limit) throw new InvalidDataException("更新响应过大。");
        await using var source = await content.ReadAsStreamAsync(cancellation);
        using var memory = new MemoryStream();
        var buffer = new byte[81920]; int read;
        while ((read = await source.ReadAsync(buffer, cancellation)) > 0)
        {
            if (memory.Length + read > limit) throw new InvalidDataException("更新响应过大。");
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// True only for a release build whose id equals the target's delta base, meaning one delta
    /// step covers it.
    /// </summary>
    public static bool UseDelta(InstalledBuild current, ReleaseManifest target) => !current.Development && target.Delta != null &&
        current.BuildId.Length > 0 && current.BuildId == target.BaseBuildId;

    /// <summary>
    /// Writes to a partial file next to the destination and replaces the destination only after
    /// both length and SHA-256 match.
    /// </summary>
    public async Task DownloadAsync(string url, ReleaseAsset expected, string destination,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellation = default)
    {
        // The declared size must be between 1 byte and 2 GiB, and the hash must be well formed.
        if (expected.Length <= 0 || expected.Length > 2147483648L ||
            !UpdateTrust.IsHash(expected.Sha256)) throw new InvalidDataException("下载清单无效。");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        UpdatePaths.NoLinks(destination);
        var partial = destination + ".partial";
        UpdatePaths.NoLinks(partial);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        idle.CancelAfter(downloadIdleTimeout);
        try
        {
            progress?.Report(new UpdateProgress("正在连接 GitHub，等待下载响应…", 0, expected.Length, true));
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, idle.Token);
            response.EnsureSuccessStatusCode();
            // A declared length that differs from the expected one fails before any data is read;
            // a missing header is allowed and handled by the length check in the loop.
            if (response.Content.Headers.ContentLength is { } length && length != expected.Length) throw new InvalidDataException("下载大小不符。");
            await using var input = await response.Content.ReadAsStreamAsync(idle.Token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous);
            var buffer = new byte[131072]; long completed = 0; int read;
            idle.CancelAfter(downloadIdleTimeout);
            while ((read = await input.ReadAsync(buffer, idle.Token)) > 0)
            {
                completed += read;
                // The check stops a body that grows past the expected size without writing the
                // extra bytes.
                if (completed > expected.Length) throw new InvalidDataException("下载超过声明大小。");
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), idle.Token);
                idle.CancelAfter(downloadIdleTimeout);
                progress?.Report(new UpdateProgress("正在下载更新", completed, expected.Length, true));
            }
            progress?.Report(new UpdateProgress("正在校验下载文件…", 0, 0, false));
            if (completed != expected.Length || !Convert.ToHexString(hash.GetHashAndReset()).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("下载校验失败，已安装程序未改变。");
            // The output is closed before the move so the file is complete and no longer held by
            // this stream.
            await output.DisposeAsync(); File.Move(partial, destination, true);
        }
        // The idle timer is restarted after every block, so the opening request
        // and each block are idle-bounded. HttpClient.Timeout still caps the total.
        catch (OperationCanceledException ex) when (!cancellation.IsCancellationRequested)
        {
            // Turns a non-caller cancellation into a TimeoutException. The idle token tells a
            // stall apart from the HttpClient total timeout.
            throw new TimeoutException(idle.IsCancellationRequested
                ? $"下载连续 {downloadIdleTimeout.TotalSeconds:N0} 秒未收到数据，请检查网络后重试。"
                : "下载请求超时，请检查网络后重试。", ex);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>
    /// Exactly one asset must match both the name and the byte size in the manifest; zero matches
    /// means the upload is not finished, and several matches are ambiguous.
    /// </summary>
    private static string Asset(JsonElement[] assets, ReleaseAsset expected)
    {
        var matches = assets.Where(e => e.GetProperty("name").GetString() == expected.Name &&
            e.GetProperty("size").GetInt64() == expected.Length).ToArray();
        if (matches.Length != 1 || !UpdateTrust.IsHash(expected.Sha256)) throw new InvalidDataException("发布附件尚未完整上传。");
        return AssetUrl(matches[0]);
    }

    /// <summary>
    /// A caller's plan is reused only when it was made for this same installed build and target;
    /// otherwise planning runs again.
    /// </summary>
    public async Task<PackageManifest> PrepareOnlineAsync(AvailableUpdate update, string installation, string work,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellation = default, OnlineUpdatePlan? plan = null)
    {
        var current = UpdateJson.Installed(installation);
        if (current.Development) throw new InvalidOperationException("开发版由 update-dev.ps1 管理，请选择发行版安装目录。");
        if (update.Manifest.Sequence <= current.Sequence) throw new InvalidOperationException("当前已经是最新构建。");
        var package = new UpdatePackage(trust);
        var stage = Path.Combine(work, "stage");
        // An existing stage directory from an earlier run blocks a new one, so unhandled staged
        // files are never overwritten.
        if (Directory.Exists(stage)) throw new IOException("上次暂存尚未处理，请先完成恢复。");
        if (plan == null || plan.Current != current || plan.Target != update) plan = await PlanOnlineAsync(update, current, cancellation);
        if (plan.IsDelta)
        {
            try { return await PrepareDeltaChainAsync(plan, installation, work, stage, progress, cancellation); }
            catch (Exception ex) when (ex is IOException or TimeoutException or HttpRequestException or JsonException or InvalidDataException)
            {
                // Caller cancellation still stops everything; other delta failures fall through to
                // the full package.
                cancellation.ThrowIfCancellationRequested();
                progress?.Report(new UpdateProgress("差分不可用，正在改用全量包", 0, 0, false));
                // Download failures and old/corrupt patches fall through to full.
            }
        }
        return await prepare(update.Manifest.Full, update.FullUrl, "full");

        // Downloads the package to work with its kind as the file name, checks its metadata
        // against the release manifest, then prepares the stage from the installation on a worker
        // thread.
        async Task<PackageManifest> prepare(ReleaseAsset asset, string url, string kind)
        {
            var path = Path.Combine(work, kind + ".zip");
            await DownloadAsync(url, asset, path, progress, cancellation);
            var inspected = package.Inspect(path, false);
            if (inspected.BuildId != update.Manifest.BuildId || inspected.Sequence != update.Manifest.Sequence ||
                inspected.Kind != kind || inspected.Channel != update.Manifest.Channel)
                throw new InvalidDataException("下载包与发布清单不一致。");
            return await Task.Run(() => package.Prepare(path, installation, stage, false, progress, cancellation), cancellation);
        }
    }

    /// <summary>
    /// Disposes the HttpClient this instance created.
    /// </summary>
    public void Dispose() { http.Dispose(); }
}
