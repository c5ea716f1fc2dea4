/*
 * Runs the extension service's single background loop and publishes immutable snapshots that other
 * threads read without locking. The constructor checks the source directories, optionally holds
 * startup until Activate, and starts Run. Run first restores rollbacks, loads each registered
 * package and registers directory sources, then publishes. After that it loops: it wakes on a
 * signal or a timeout, handles host operations and subscriptions, and then, under the gate, starts
 * or sleeps workers by activity, applies views and health-checks. Callers mark changes through
 * SetDesiredViews, Dirty and StructureChanged, and LocalizeManagement re-reads snapshot text in
 * another language.
 */
using System.Collections.Concurrent;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed partial class ExtensionService : IAsyncDisposable
{
    /// <summary>
    /// Builds a localized copy of the management snapshot by swapping names, titles and
    /// descriptions for package.Text lookups in the given language. Statuses whose Id has no live
    /// package are kept as they are.
    /// </summary>
    public static ExtensionManagementSnapshot LocalizeManagement(
        ExtensionSnapshot snapshot, string language)
    {
        // For "zh-CN" the stored management snapshot is returned unchanged, with no lookups.
        if (language == "zh-CN") return snapshot.Management;
        // Keyed by manifest Id, so two live entries with the same Id make ToDictionary throw; the
        // Single calls below throw if a feature or widget id is not defined exactly once.
        Dictionary<string, ExtensionPackage> packages = snapshot.Live.ToDictionary(
            live => live.Package.Manifest.Id, live => live.Package);
        // Page lists split by surface: pages without an instance type go to ManagementPages when
        // allowed on "vr" and to ConnectionPages when allowed on "windows". Instance pages keep
        // whichever of the two surfaces they allow.
        return snapshot.Management with
        {
            Packages = snapshot.Management.Packages
                .Select(status =>
                    !packages.TryGetValue(status.Id, out var package) ? status :
                    status with
                    {
                        Name = package.Text(package.Manifest.NameKey, language),
                        Description = package.Text(package.Manifest.DescriptionKey, language),
                        WidgetTitles = package.Manifest.Contributes.Widgets.ToDictionary(
                            widget => widget.Id, widget => package.Text(widget.TitleKey, language)),
                        ManagementPages = package.ManagementPages
                            .Where(page => page.InstanceTypeId is null && package.AllowsManagementSurface(page, "vr"))
                            .ToDictionary(page => page.Id, page => package.Text(page.TitleKey, language)),
                        ConnectionPages = package.ManagementPages
                            .Where(page => page.InstanceTypeId is null && package.AllowsManagementSurface(page, "windows"))
                            .ToDictionary(page => page.Id, page => package.Text(page.TitleKey, language)),
                        InstanceManagementPages = package.ManagementPages
                            .Where(page => page.InstanceTypeId is not null)
                            .Select(page => new ExtensionInstanceManagementPage(
                                page.Id, page.InstanceTypeId!, package.Text(page.TitleKey, language))
                            {
                                Surfaces = new[] { "vr", "windows" }
                                    .Where(surface => package.AllowsManagementSurface(page, surface)).ToArray()
                            })
                            .ToArray(),
                        InstanceTypes = package.InstanceTypes.ToDictionary(
                            type => type.Id, type => package.Text(type.TitleKey, language)),
                        Features = status.Features.Select(feature => feature with
                        {
                            Title = package.Text(package.Features.Single(definition => definition.Id == feature.Id).TitleKey, language)
                        }).ToArray(),
                        Widgets = status.Widgets.Select(widget => widget with
                        {
                            Title = package.Text(package.Manifest.Contributes.Widgets
                                .Single(definition => definition.Id == widget.Id).TitleKey, language)
                        }).ToArray()
                    }).ToArray(),
            Providers = snapshot.Providers.Select(provider =>
            {
                // Providers whose extension has no live package keep their existing title.
                if (!packages.TryGetValue(provider.ExtensionId, out var owner)) return provider;
                // A provider key must equal extension id, "/", contribution id. For example, key
                // "clock/time" matches the definition with Id "time" under extension "clock"; no
                // match or several matches throws.
                var contribution = owner.Manifest.Contributes.Providers
                    .Single(definition => provider.Key == provider.ExtensionId + "/" + definition.Id);
                // The title joins the extension name and the contribution title with " · ".
                return provider with
                {
                    Title = owner.Text(owner.Manifest.NameKey, language) + " · " + owner.Text(contribution.TitleKey, language)
                };
            }).ToArray()
        };
    }
    public string Root => repository.Root;

    /// <summary>
    /// Uses ExtensionWorkerLaunch.AvailabilityError as the launch check and has no bundled
    /// directory.
    /// </summary>
    public ExtensionService(string root, string hostPath, bool deferStartup = false, string? localDirectory = null)
        : this(root, hostPath, ExtensionWorkerLaunch.AvailabilityError, deferStartup, localDirectory, null)
    {
    }

    /// <summary>
    /// Same as the constructor above, but adds a bundled package directory as a second source.
    /// </summary>
    public ExtensionService(string root, string hostPath, string bundledDirectory, bool deferStartup = false, string? localDirectory = null)
        : this(root, hostPath, ExtensionWorkerLaunch.AvailabilityError, deferStartup, localDirectory, bundledDirectory)
    {
    }

    private readonly List<ExtensionDirectorySource> directorySources = [];
    /// <summary>
    /// Case-insensitive per-key record of a fingerprint and whether the attempt was automatic.
    /// </summary>
    private readonly Dictionary<string, (string Fingerprint, bool Automatic)> sourceAttempts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> sourceErrors = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> dismissedSourceErrors = new(StringComparer.OrdinalIgnoreCase);
    private string[] activePackages = [];
    private readonly ConcurrentQueue<HostOperation> operations = new();
    private readonly ConcurrentDictionary<string, Entry> entries = new();
    private readonly Dictionary<string, string> loadErrors = [];
    /// <summary>
    /// gate serializes all work on entries and the registry. changed has a maximum count of 1, so
    /// many signals before the loop wakes collapse into one wake-up.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1), changed = new(0, 1);
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting these tasks never runs inline on the
    /// thread that completes them.
    /// </summary>
    private readonly TaskCompletionSource initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource activation = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Stays empty until the loop dies with an unexpected exception; Publish then adds it as a
    /// "service" status.
    /// </summary>
    private string serviceError = "";
    private DesiredExtensionView[] desired = [];
    /// <summary>
    /// Starts as an empty snapshot at revision 0 until Run publishes the first real one.
    /// </summary>
    private ExtensionSnapshot snapshot = new(0, 0, [], new(0, [], []));
    /// <summary>
    /// Starts at 1, so the first loop pass publishes even when nothing has called Dirty.
    /// </summary>
    private int dirty = 1;
    private readonly ConcurrentDictionary<Guid, ExtensionSurfacePresentation> surfacePresentations = new();

    /// <summary>
    /// The launch error is a function, so it is evaluated again every time code execution is
    /// checked.
    /// </summary>
    internal ExtensionService(
        string root, string hostPath, Func<string> launchError, bool deferStartup = false,
        string? localDirectory = null, string? bundledDirectory = null)
    {
        repository = new ExtensionRepository(root);
        this.hostPath = hostPath;
        this.launchError = launchError;
        this.localDirectory = localDirectory is null ? null : Path.GetFullPath(localDirectory);
        this.bundledDirectory = bundledDirectory is null ? null : Path.GetFullPath(bundledDirectory);
        // A source directory may not equal, lie inside, or contain the repository root; the checks
        // ignore case. For example, root C:\Data with local directory C:\Data\Mods throws.
        foreach (string directory in new[] { this.localDirectory, this.bundledDirectory }.OfType<string>())
        {
            if (directory.Equals(repository.Root, StringComparison.OrdinalIgnoreCase)
                || directory.StartsWith(repository.Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || repository.Root.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("本地 MOD 来源目录与用户数据目录必须分离。", nameof(localDirectory));
        }
        // Without deferStartup, activation completes at once; otherwise Run waits until Activate
        // is called.
        if (!deferStartup)
            activation.SetResult();
        runner = Task.Run(Run);
    }

    /// <summary>
    /// Uses TrySetResult, so calling it again, or after immediate startup, does nothing.
    /// </summary>
    public void Activate() => activation.TrySetResult();

    /// <summary>
    /// Always returns false off Windows; on Windows it checks the current identity for the
    /// Administrator role.
    /// </summary>
    internal static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(identity).IsInRole(
            System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The user's permission to run native code is checked before the launcher's availability, so
    /// its message takes precedence.
    /// </summary>
    private string CodeExecutionError(InstalledExtension installed)
    {
        if (!installed.CodeAllowed)
            return "启用前需允许此扩展运行本机代码。";
        return launchError();
    }

    /// <summary>
    /// Keeps at most the first 32 views and wakes the loop only when the sequence differs element
    /// by element. Volatile access makes the new array visible to the loop thread.
    /// </summary>
    public void SetDesiredViews(DesiredExtensionView[] views)
    {
        if (views.Length > 32)
            views = [.. views.Take(32)];
        if (!Volatile.Read(ref desired).SequenceEqual(views))
        {
            Volatile.Write(ref desired, views);
            Signal();
        }
    }
    /// <summary>
    /// The count check skips most needless releases; the catch covers a race where another thread
    /// releases between the check and Release.
    /// </summary>
    private void Signal()
    {
        if (changed.CurrentCount == 0)
            try { changed.Release(); }
            catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// The flag is set before the wake-up, so the woken loop sees it when it clears the flag with
    /// Interlocked.Exchange.
    /// </summary>
    private void Dirty()
    {
        Interlocked.Exchange(ref dirty, 1);
        Signal();
    }

    private void StructureChanged()
    {
        structureRevision++;
        Dirty();
    }

    /// <summary>
    /// Rebuilds the whole snapshot from the registry and entries and swaps it in with one volatile
    /// write, so readers see either the old or the new snapshot in full.
    /// </summary>
    private void Publish()
    {
        var registry = repository.Registry;
        ExtensionStatus[] packages = registry.Packages.Where(static package => !package.Removed)
            .Select(Status).ToArray();
        // A registry error replaces all package statuses with a single "registry" status.
        if (repository.Error.Length > 0)
            packages = [new("registry", "扩展索引", "", "invalid", repository.Error, false, false, false, 0, [], null, false, "", "", 0, 0)];
        if (serviceError.Length > 0)
            packages = [.. packages, new ExtensionStatus("service", "扩展服务", "", "invalid", serviceError, false, false, false, 0, [], null, false, "", "", 0, 0)];
        ExtensionLive[] live = [.. entries.Values.Select(Live)];
        long next = ++revision;
        Volatile.Write(ref snapshot, new ExtensionSnapshot(next, structureRevision, live,
            new ExtensionManagementSnapshot(revision, packages, registry.Instances)
            {
                Providers = Providers(),
                LocalDirectory = localDirectory,
                SourceErrors = [.. sourceErrors.Where(p => ShowsSourceError(registry, p))
                .OrderBy(p => p.Key).Select(p => SourceError(registry, p))]
            }));
    }

    /// <summary>
    /// Only ready entries produce views: one per content context plus one per management view, each
    /// built from its contribution's declared view. A widget uses InitialView, a wrist-summary uses
    /// the page's SummaryView, and any other kind uses the wrist page's InitialView.
    /// </summary>
    private static MitaFen.ExtensionContracts.ViewSnapshot[] ContentViews(Entry e)
    {
        if (e.State != "ready") return [];
        return [.. e.ContentContexts.Values.Select(c => new
            MitaFen.ExtensionContracts.ViewSnapshot(c.ViewId, Guid.Empty, c.ContextRevision, c.ContextRevision,
                e.Package.Initial(c.Kind == "widget" ? e.Package.Manifest.Contributes.Widgets.Single(w => w.Id == c.ContributionId).InitialView :
                c.Kind == "wrist-summary" ? e.Package.Manifest.Contributes.WristPages.Single(w => w.Id == c.ContributionId).SummaryView :
                e.Package.Manifest.Contributes.WristPages.Single(w => w.Id == c.ContributionId).InitialView), null)),
            .. e.Management.Values.Select(c => new
                MitaFen.ExtensionContracts.ViewSnapshot(c.Context.ViewId, Guid.Empty, c.Context.ContextRevision, c.Context.ContextRevision,
                    e.Package.Initial(e.Package.ManagementPages.Single(p => p.Id == c.Context.ContributionId).InitialView), null))];
    }

    /// <summary>
    /// Startup runs once under the gate; the loop follows and ends on cancellation or on the first
    /// unhandled exception.
    /// </summary>
    private async Task Run()
    {
        try
        {
            await activation.Task.WaitAsync(stopping.Token);
            await gate.WaitAsync(stopping.Token);
            try
            {
                // Before loading, any package with a Rollback record is replaced by that record in
                // one commit.
                if (repository.Registry.Packages.Any(static p => p.Rollback is not null))
                    await repository.CommitAsync(p => p with { Packages = [.. p.Packages.Select(v => v.Rollback ?? v)] }, stopping.Token);
                HashSet<string> staleRemovedIds = new(StringComparer.Ordinal);
                foreach (var installed in repository.Registry.Packages)
                {
                    try
                    {
                        var package = ExtensionPackage.Load(repository.PackagePath(installed));
                        // The entry is created only after the hash matches, so a modified package
                        // never gets an entry.
                        if (package.Hash != installed.PackageHash)
                            throw new InvalidDataException("包内容已被修改，请重新导入。");
                        Entry entry = new(installed, package);
                        entries[installed.Id] = entry;
                        if (installed.CandidatePath is not null)
                        {
                            // A candidate that fails to load only sets an error message; the
                            // installed package stays usable.
                            try { entry.Candidate = ExtensionPackage.Load(ExtensionPackage.Resolve(repository.Root, installed.CandidatePath)); }
                            catch (Exception exception) { entry.Error = "候选更新不可用：" + exception.Message; }
                        }
                        // Removed packages keep an entry with state "removed" and are not started.
                        if (installed.Removed)
                        {
                            entry.State = "removed";
                            continue;
                        }
                        // Enabled packages start dormant; the loop starts their worker only when
                        // there is activity.
                        if (installed.Enabled)
                            SetDormant(entry);
                    }
                    catch (Exception exception)
                    {
                        // A removed package that fails to load and owns a local path has its
                        // source deleted, with errors ignored. It is then dropped from the
                        // registry after the loop instead of being reported.
                        if (installed.Removed && OwnsLocalPath(installed.SourceKey))
                        {
                            try { DeletePhysicalSource(installed.SourceKey); } catch { }
                            staleRemovedIds.Add(installed.Id);
                        }
                        else
                        {
                            loadErrors[installed.Id] = exception.Message;
                            // An entry exists here only if the failure came after it was stored,
                            // for example from SetDormant, so only then is it faulted.
                            if (entries.TryGetValue(installed.Id, out Entry? damaged))
                                await Fault(damaged, exception);
                        }
                    }
                }
                if (staleRemovedIds.Count > 0)
                    await repository.CommitAsync(p => p with { Packages = [.. p.Packages.Where(v => !staleRemovedIds.Contains(v.Id))] }, stopping.Token);
                // Bundled comes before local; duplicate paths that differ only in case are
                // registered once, and each source wakes the loop through Signal.
                foreach (string directory in new[] { bundledDirectory, localDirectory }
                    .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
                    directorySources.Add(new(directory, Signal));
                await RefreshDirectorySources(stopping.Token);
                StructureChanged();
                Publish();
            }
            finally { gate.Release(); }
            // Also completed in the outer finally, so anything awaiting initialization is released
            // even when startup fails or is cancelled.
            initialized.TrySetResult();

            // Zero makes the first pass run without waiting.
            int wait = 0;
            while (!stopping.IsCancellationRequested)
            {
                // Returns on a signal or when the timeout passes; -1 waits until signalled or
                // cancelled.
                await changed.WaitAsync(wait, stopping.Token);
                // Host operations and subscriptions are handled before taking the gate.
                await ProcessHostOperations(stopping.Token);
                await ProcessHostSubscriptions(stopping.Token);
                await gate.WaitAsync(stopping.Token);
                try
                {
                    await RefreshDirectorySources(stopping.Token);
                foreach (Entry entry in entries.Values.Where(v => v.Installed.Enabled).ToArray())
                {
                    // Pending default widgets count as activity, so a dormant entry is started to
                    // create them.
                    bool active = HasActivity(entry) || PendingDefaultWidgets(entry);
                    if (active && entry.State == "dormant")
                        try { await Start(entry, stopping.Token); } catch (Exception exception) { await Fault(entry, exception); }
                    if (active)
                        entry.LastActivity = Environment.TickCount64;
                    // A running worker idle for at least 2000 ms is put to sleep. For example,
                    // last activity at tick 10000 and now 12500 gives 2500, so it sleeps.
                    if (!active && entry.Process is not null && Environment.TickCount64 - entry.LastActivity >= 2000)
                        await Sleep(entry);
                }
                // Each ready entry has its own try, so a failure faults only that entry and the
                // others still run.
                foreach (Entry entry in entries.Values.Where(v => v.State == "ready").ToArray())
                    try
                    {
                        if (PendingDefaultWidgets(entry)) await EnsureDefaultWidgets(entry, stopping.Token);
                        await ApplyViews(entry, stopping.Token);
                        await ExpireManagementViews(entry, stopping.Token);
                        // A failed process is checked on every pass; healthy ones are checked only
                        // when the two-second health time is due.
                        if (entry.Process is not null && (entry.Process.Failed || DateTime.UtcNow >= nextHealth))
                            await entry.Process.CheckAsync(stopping.Token);
                    }
                    catch (Exception exception)
                    {
                        await Fault(entry, exception);
                    }
                if (DateTime.UtcNow >= nextHealth)
                    nextHealth = DateTime.UtcNow.AddSeconds(2);
                // Clearing and reading the flag in one step means a Dirty call during Publish
                // still causes a later publish.
                if (Interlocked.Exchange(ref dirty, 0) != 0) Publish();
                // Waits 250 ms when a running worker has subscriptions, 1000 ms when workers run
                // without any, and indefinitely when none run. A directory source with a pending
                // delay shortens this; for example, 1000 with a source delay of 300 gives 300.
                wait = entries.Values.Any(v => v.Process is not null) ? entries.Values.Any(v => !v.Subscriptions.IsEmpty) ? 250 : 1000 : -1;
                foreach (ExtensionDirectorySource source in directorySources)
                {
                    int delay = source.Delay;
                    if (delay != -1) wait = wait == -1 ? delay : Math.Min(wait, delay);
                }
                }
                finally { gate.Release(); }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Any other exception stops the loop for good. The message is logged and a final
            // publish is attempted, with its own errors ignored.
            serviceError = "扩展服务已停止：" + exception.Message;
            DiagnosticLog?.Invoke(serviceError);
            try { Publish(); } catch { }
        }
        finally { initialized.TrySetResult(); }
    }
}
