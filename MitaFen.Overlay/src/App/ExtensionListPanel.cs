/*
 * Builds a WPF panel that fetches the extension catalog through the injected request delegate. It
 * renders one expandable row per package, plus one row per source error that matches no package,
 * and sends every user action back through the same delegate as a request kind with a JSON
 * payload. RefreshAsync serializes the fetched catalog into a snapshot and rebuilds the rows with
 * RenderCatalog only when that snapshot differs from the cached one; a successful CallAsync resets
 * the cache. Actions go through BusyAsync, which blocks reentry, disables the panel, shows status
 * or errors and then refreshes. The busy and polling flags, the expanded-row set and the
 * connection drafts are shared by these paths and kept across rebuilds, while repeated
 * PollForChanges calls drive refreshes from revision counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using App.Host;
using Launcher;
using Localization;
using Brushes = System.Windows.Media.Brushes;
using Button = Wpf.Ui.Controls.Button;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace App;

// Lists extension packages with their permissions, providers and contributions
// and mirrors the host catalog whenever its revision changes.
internal sealed class ExtensionListPanel : StackPanel
{
    /// <summary>
    /// Sends a request kind and its serialized JSON payload to the host and returns the host's
    /// result; both the catalog fetch and every action use it.
    /// </summary>
    private readonly Func<string, string, Task<OperationResult>> request;
    /// <summary>
    /// Optional sink for full exception text; the status card shows only the message.
    /// </summary>
    private readonly Action<string>? log;
    private readonly TextBlock status = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 13, true);
    private readonly StackPanel packages = new();
    private readonly StackPanel catalog = new();
    private readonly TextBlock listTitle = Title(UiStrings.Bx());
    private readonly Border statusHost;
    private readonly Border dropBanner;
    /// <summary>
    /// Ids of rows that should render expanded. SetExpanded keeps at most one entry, and
    /// RenderCatalog trims it back to one, so the set holds at most one id after either runs.
    /// </summary>
    private readonly HashSet<string> expandedPackages = new();
    /// <summary>
    /// Maps a package id, or a source-error path, to the card built for it. It is cleared and
    /// refilled by Row on every RenderCatalog.
    /// </summary>
    private readonly Dictionary<string, ExpanderCard> packageRows = new();
    /// <summary>
    /// ManagementPage editors created by the current render. They are disposed and dropped on the
    /// next render, and their IsBusy and HasDraft flags feed IsBusy and CanHibernate.
    /// </summary>
    private readonly List<ManagementPage> connectionEditors = new();
    /// <summary>
    /// Form state per connection page, keyed by package id plus separator plus page key. It is
    /// never cleared here, so unsaved input survives a rebuild that disposes the editor pages.
    /// </summary>
    private readonly Dictionary<string, ExtensionFormState> connectionDrafts = new();
    /// <summary>
    /// When set, ImportAsync calls this instead of showing the file dialog. A blank or null result
    /// cancels the import.
    /// </summary>
    internal Func<string>? SelectImportFile { get; set; }
    internal TextBlock HeaderCaption => listTitle;
    /// <summary>
    /// Formats the header with displayedPackageCount, which RenderCatalog updates before calling
    /// this again.
    /// </summary>
    internal void RefreshListTitle() => listTitle.Text = Localizer.Format(UiStrings.LQ(), new object[] { displayedPackageCount });
    internal Exception? LastError { get; private set; }
    /// <summary>
    /// Number of rows RenderCatalog last produced: packages plus source errors that matched no
    /// package.
    /// </summary>
    private int displayedPackageCount;
    /// <summary>
    /// Directory reported by the last rendered catalog. It is read by OpenExtensionsFolderAsync,
    /// which falls back to a folder under the app base when this is blank.
    /// </summary>
    private string localDirectory = string.Empty;
    private readonly Func<long>? revision;
    private readonly Func<long>? catalogRevision;
    /// <summary>
    /// Workspace whose contributions are shown. It persists across renders and is reset to the
    /// first workspace when the catalog no longer contains it.
    /// </summary>
    private Guid selectedWorkspace;
    /// <summary>
    /// Set only while BusyAsync runs an action; it blocks a second action, deletion and row
    /// toggling.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set while RefreshAsync waits on the host, so overlapping refreshes return at once.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Last revision seen by PollForChanges. Starting at -1 makes the first reading from a
    /// non-negative counter count as a change.
    /// </summary>
    private long observedRevision = -1;
    /// <summary>
    /// Earliest UTC time at which PollForChanges may refresh again; it is advanced only when a
    /// refresh is started.
    /// </summary>
    private DateTime nextPoll;
    /// <summary>
    /// Serialized snapshot of the last rendered catalog. CallAsync resets it to this starting
    /// value, so the next refresh compares against that value instead of the previous catalog.
    /// </summary>
    private string rendered = UiStrings.Bx();
    /// <summary>
    /// Uninstall button armed by a first click; a second click on the same button deletes. It is
    /// cleared by ClearDelete, by a click anywhere else, and at the end of every render.
    /// </summary>
    private Button? pendingDelete;
    /// <summary>
    /// Covers actions, catalog fetches and any connection editor that is still working.
    /// </summary>
    internal bool IsBusy => busy || polling || connectionEditors.Any(editor => editor.IsBusy);
    /// <summary>
    /// False while anything is busy or any connection editor holds an unsaved draft.
    /// </summary>
    internal bool CanHibernate => !IsBusy && !connectionEditors.Any(editor => editor.HasDraft);

    internal ExtensionListPanel(
        Func<string, string, Task<OperationResult>> request,
        Action<string>? log = null, Func<long>? revision = null, Func<long>? catalogRevision = null)
    {
        this.request = request;
        this.log = log;
        this.revision = revision;
        this.catalogRevision = catalogRevision;
        // AllowDrop plus a transparent (rather than null) background lets drag-and-drop and mouse
        // events reach the panel over its empty areas too.
        AllowDrop = true;
        Background = Brushes.Transparent;
        RefreshListTitle();

        // The actions panel is docked right and added before the title, so the title, as the last
        // child, fills the remaining width.
        DockPanel catalogHeader = new() { Margin = new Thickness(0, 0, 0, 12) };
        WrapPanel catalogActions = new() { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(catalogActions, Dock.Right);
        catalogHeader.Children.Add(catalogActions);
        catalogHeader.Children.Add(listTitle);
        catalog.Children.Add(catalogHeader);
        // Header actions are added to catalogActions, not to any row, so SynchronizeActions never
        // resizes them.
        AddAction(catalogActions, UiStrings.Lq(), ImportAsync, UiStrings.gP(), primary: true);
        AddAction(catalogActions, UiStrings.LR(), OpenExtensionsFolderAsync, UiStrings.gO());
        AddAction(catalogActions, UiStrings.dv(), RescanAsync, UiStrings.HR());

        TextBlock dropText = ThemeHelper.CreateTextBlock(UiStrings.Lr(), 13, false);
        dropText.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.DD());
        dropBanner = ThemeHelper.CreateCard(dropText, new Thickness(14, 12, 14, 12));
        dropBanner.BorderBrush = ThemeHelper.CreateFrozenBrush(UiStrings.DD());
        dropBanner.Visibility = Visibility.Collapsed;
        // Catalog order is header, drop banner, status card, then the package list, which
        // RenderCatalog replaces as a whole.
        catalog.Children.Add(dropBanner);
        statusHost = ThemeHelper.CreateCard(status, new Thickness(12));
        statusHost.Visibility = Visibility.Collapsed;
        catalog.Children.Add(statusHost);
        catalog.Children.Add(packages);
        Children.Add(catalog);

        // Enter and over share one handler, so the drop effect and banner are re-evaluated while
        // the pointer moves, for example after busy changes.
        PreviewDragEnter += DragEventHandler;
        PreviewDragOver += DragEventHandler;
        PreviewDragLeave += (_, _) => dropBanner.Visibility = Visibility.Collapsed;
        Drop += DropAsync;
        // Disarms a pending uninstall when a click lands anywhere except that button or its
        // content. The preview event runs before the button's Click, so clicking the armed button
        // keeps it armed for the confirming click.
        PreviewMouseDown += (_, e) =>
        {
            if (pendingDelete is null)
            {
                return;
            }

            Visual? clicked = e.OriginalSource as Visual;
            // A source that is not a Visual, such as text content, also counts as clicking
            // elsewhere.
            if (clicked is null || (!ReferenceEquals(clicked, pendingDelete) && !pendingDelete.IsAncestorOf(clicked)))
            {
                ClearDelete();
            }
        };
        // The first catalog load happens once the panel is in the visual tree, so Window.GetWindow
        // in RenderCatalog can find the owner window.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Shows an open-file dialog and returns the chosen file path, or null when the dialog is
    /// cancelled or closed.
    /// </summary>
    private static string? ChooseLocalDirectory()
    {
        // FileFilter falls back to no filter when the supplied text is not made of name and
        // pattern pairs, so the dialog never receives a malformed filter.
        OpenFileDialog dialog = new() { Filter = FileFilter(UiStrings.LS()) };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// A file dialog filter that isn't made of name|pattern pairs (a hidden one) gives no filter, a
    /// blank placeholder.
    /// </summary>
    internal static string FileFilter(string filter) => filter.Split('|').Length % 2 == 0 ? filter : string.Empty;

    /// <summary>
    /// Accepts a drag only for file lists and only while no action is running. Marking the event
    /// handled keeps child controls from overriding the effect.
    /// </summary>
    private void DragEventHandler(object? _, DragEventArgs e)
    {
        bool importable = !busy && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = importable ? DragDropEffects.Copy : DragDropEffects.None;
        dropBanner.Visibility = importable ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    /// <summary>
    /// Runs through BusyAsync, so calling it while another action is running returns without
    /// importing anything.
    /// </summary>
    internal Task ImportPaths(params string[] paths) => BusyAsync(() => ImportPausedAsync(paths));

    // Every file in one drop or picker selection is imported in turn; blank
    // entries are skipped.
    private async Task ImportPausedAsync(IReadOnlyList<string> paths)
    {
        // Each import awaits CallAsync, which throws on a failed response. The first failing path
        // therefore stops the loop, and the error reaches BusyAsync.
        foreach (string path in paths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Paths are trimmed before sending. ReplaceSource and ArchiveToLocal are the only
            // flags set for an import.
            await CallAsync(UiStrings.gf(), new ExtensionRequestPayload(UiStrings.Bx(), path.Trim(), UiStrings.Bx(), UiStrings.Bx(), false, false, default)
                { ReplaceSource = true, ArchiveToLocal = true });
        }
    }

    /// <summary>
    /// An async void entry point meant to be called repeatedly. It refreshes at most once per 250
    /// ms, and only when the panel is visible and idle.
    /// </summary>
    internal async void PollForChanges()
    {
        if (!IsVisible || IsBusy || DateTime.UtcNow < nextPoll) return;
        // Prefers the catalog revision, then the general revision. With neither delegate, the
        // value is always observedRevision + 1, so every eligible poll counts as a change.
        long current = catalogRevision?.Invoke() ?? revision?.Invoke() ?? observedRevision + 1;
        bool changed = observedRevision != current;
        // The revision is recorded before refreshing, so a failed refresh is not retried for the
        // same revision unless the cached snapshot is empty.
        observedRevision = current;
        // An unchanged revision still refreshes while the cached snapshot is empty, for example
        // after an action reset it.
        if (!changed && rendered.Length > 0) return;
        nextPoll = DateTime.UtcNow.AddMilliseconds(250);
        await RefreshAsync();
    }

    /// <summary>
    /// Returns the armed uninstall button to its idle look: delete tooltip and automation name, and
    /// secondary appearance.
    /// </summary>
    private void ClearDelete()
    {
        Button? pending = pendingDelete;
        if (pending is null) return;
        pending.ToolTip = Localizer.Translate(UiStrings.hc());
        AutomationProperties.SetName(pending, Localizer.Translate(UiStrings.hc()));
        pending.Appearance = ControlAppearance.Secondary;
        pendingDelete = null;
    }

    /// <summary>
    /// Accordion behaviour: expanding one row collapses every other expanded card and leaves only
    /// that id in expandedPackages. Collapsing removes the id and closes its card if it is open.
    /// </summary>
    private void SetExpanded(string packageId, bool expanded)
    {
        if (expanded)
        {
            // Iterates over a copy of the row map while cards change state.
            foreach (KeyValuePair<string, ExpanderCard> row in packageRows.ToArray())
            {
                if (row.Key != packageId && row.Value.IsExpanded)
                {
                    row.Value.SetExpanded(false);
                }
            }
            expandedPackages.Clear();
            expandedPackages.Add(packageId);
            // Opens the card only if it is not already open, so a header click that already
            // toggled the card is not reversed.
            if (packageRows.TryGetValue(packageId, out ExpanderCard? opened) && !opened.IsExpanded)
            {
                opened.SetExpanded(true);
            }
            return;
        }

        expandedPackages.Remove(packageId);
        if (packageRows.TryGetValue(packageId, out ExpanderCard? closed) && closed.IsExpanded)
        {
            closed.SetExpanded(false);
        }
    }

    /// <summary>
    /// Wraps every user action. A call made while busy returns immediately. Otherwise it disables
    /// the whole panel, shows the working status, runs the action, clears the status on success or
    /// shows the error on failure, and always refreshes afterwards.
    /// </summary>
    private async Task BusyAsync(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        LastError = null;
        // Any armed uninstall is disarmed before running the action, so a stale confirmation
        // cannot carry over.
        ClearDelete();
        IsEnabled = false;
        SetStatus(UiStrings.aUJ());
        try
        {
            await action();
            SetStatus(UiStrings.Bx());
        }
        catch (Exception exception)
        {
            SetError(exception);
        }
        finally
        {
            busy = false;
            IsEnabled = true;
        }
        // The refresh runs after busy is reset and even after an error, so the rows show the
        // host's current state either way.
        await RefreshAsync();
    }

    /// <summary>
    /// Creates a button that runs its action through BusyAsync. The automation id is the key that
    /// SynchronizeActions and ArrangeActionRow match by prefix to size and place the button.
    /// </summary>
    private Button AddAction(Panel panel, string label, Func<Task> action, string id = "", bool primary = false)
    {
        Button button = ThemeHelper.CreateButton(label, primary);
        button.Margin = new Thickness(0, 0, 8, 4);
        AutomationProperties.SetAutomationId(button, id);
        button.Click += async (_, _) => await BusyAsync(action);
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Posts one action and turns a failed result into an InvalidOperationException carrying the
    /// host's error text, which BusyAsync then shows.
    /// </summary>
    private async Task CallAsync(string kind, object data)
    {
        OperationResult response = await request(kind, JsonSerializer.Serialize(data, ExtensionJson.Options));
        if (!response.Ok) throw new InvalidOperationException(response.Error);
        // Resetting the cached snapshot only after success makes the next refresh re-render even
        // if the host's catalog serializes the same as before.
        rendered = UiStrings.Bx();
    }

    /// <summary>
    /// Fetches the catalog for the current language and rebuilds the rows only when its snapshot
    /// changed. It returns at once while another fetch runs or a connection editor is busy, because
    /// a rebuild would dispose that editor.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (polling || connectionEditors.Any(editor => editor.IsBusy)) return;
        polling = true;
        try
        {
            // The language code goes both into the request and into the snapshot, so switching
            // language re-renders even when the catalog data is identical.
            OperationResult response = await request(UiStrings.Cd(), JsonSerializer.Serialize(new CatalogRequestPayload(LocalizationManager.Current.Code), ExtensionJson.Options));
            if (!response.Ok) throw new InvalidOperationException(response.Error);
            // A null deserialization result is treated as an error rather than rendered.
            CatalogModel data = JsonSerializer.Deserialize<CatalogModel>(response.Data, ExtensionJson.Options) ?? throw new InvalidOperationException(UiStrings.aUi());
            // Only the parts RenderCatalog displays are compared. An identical snapshot skips the
            // rebuild, which would otherwise dispose the editors and reset expansion and focus.
            string snapshot = JsonSerializer.Serialize(new
            {
                Language = LocalizationManager.Current.Code,
                data.Catalog.Packages,
                data.Catalog.Instances,
                data.Catalog.Providers,
                data.Catalog.LocalDirectory,
                data.Catalog.SourceErrors,
                data.Workspaces,
            }, ExtensionJson.Options);
            if (snapshot == rendered) return;
            RenderCatalog(data);
            // The snapshot is stored only after RenderCatalog returns, so a render that throws is
            // retried on the next refresh.
            rendered = snapshot;
            LastError = null;
        }
        catch (Exception exception)
        {
            SetError(exception);
        }
        finally
        {
            polling = false;
        }
    }

    /// <summary>
    /// Opens the extensions folder in the system shell. The fallback folder under the app base is
    /// created first, because CreateDirectory does nothing if the folder already exists.
    /// </summary>
    private Task OpenExtensionsFolderAsync()
    {
        string path = string.IsNullOrWhiteSpace(localDirectory)
            ? Path.Combine(AppContext.BaseDirectory, UiStrings.CN())
            : localDirectory;
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    private async Task ImportAsync()
    {
        // A cancelled dialog or a blank path ends the action without any request.
        string? path = SelectImportFile is not null ? SelectImportFile() : ChooseLocalDirectory();
        if (string.IsNullOrWhiteSpace(path)) return;
        await ImportPausedAsync(new SingleItemList<string>(path));
    }

    /// <summary>
    /// Asks the host to rescan. The payload carries no package, feature or key values, and all
    /// flags are false.
    /// </summary>
    private Task RescanAsync() => CallAsync(
        UiStrings.HR(),
        new ExtensionRequestPayload(UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(), false, false, default));

    /// <summary>
    /// Reports idleness synchronously, wrapped in an already-completed task.
    /// </summary>
    internal Task<bool> IsIdleAsync() => Task.FromResult(!IsBusy);

    /// <summary>
    /// An async void drop handler. The banner is hidden first, and only a non-empty file list is
    /// handled and imported.
    /// </summary>
    private async void DropAsync(object _, DragEventArgs e)
    {
        dropBanner.Visibility = Visibility.Collapsed;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }
        e.Handled = true;
        await ImportPaths(paths);
    }

    /// <summary>
    /// The text is translated, but visibility depends on the untranslated message length, so a
    /// zero-length message always hides the card.
    /// </summary>
    private void SetStatus(string message, bool error = false)
    {
        status.Text = Localizer.Translate(message);
        status.Foreground = ThemeHelper.CreateFrozenBrush(error ? UiStrings.Hj() : UiStrings.dF());
        statusHost.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Keeps the exception in LastError for callers, shows its message in error colour, and logs
    /// the full text including the stack trace.
    /// </summary>
    private void SetError(Exception exception)
    {
        LastError = exception;
        SetStatus(exception.Message, true);
        log?.Invoke(exception.ToString());
    }

    private static TextBlock Title(string value)
    {
        TextBlock text = ThemeHelper.CreateTextBlock(value, 15, false);
        text.FontWeight = FontWeights.SemiBold;
        text.Margin = new Thickness(0, 4, 0, 10);
        return text;
    }

    /// <summary>
    /// Rebuilds every row from the catalog into a fresh panel, then swaps it in as the only child
    /// of packages. It is also called directly, with the same data, when the contribution workspace
    /// changes.
    /// </summary>
    internal void RenderCatalog(CatalogModel data)
    {
        // Old connection editors are disposed before new ones are created. Their drafts stay in
        // connectionDrafts and are handed to the new pages.
        foreach (ManagementPage old in connectionEditors) old.Dispose();
        connectionEditors.Clear();
        packageRows.Clear();
        localDirectory = data.Catalog.LocalDirectory;
        // Keeps only one expanded id if several accumulated, so at most one row renders open.
        if (expandedPackages.Count > 1)
        {
            string visible = expandedPackages.First();
            expandedPackages.Clear();
            expandedPackages.Add(visible);
        }
        StackPanel rows = new();
        List<WrapPanel> actionPanels = new();
        Window? owner = Window.GetWindow(this);
        // rows is not yet in the visual tree, so the window's resources are merged in to let the
        // new controls resolve the same resources while being built and measured.
        if (owner is not null) rows.Resources.MergedDictionaries.Add(owner.Resources);

        // Only source errors that match no package get their own row. Errors for a known package
        // are shown inside that package's row.
        ExtensionSourceError[] sourceErrors = data.Catalog.SourceErrors
            .Where(error => data.Catalog.Packages.All(package => package.Id != error.ExtensionId))
            .ToArray();
        // For example, 3 packages and 2 source errors, one of which names a listed package, give a
        // count of 4.
        displayedPackageCount = data.Catalog.Packages.Length + sourceErrors.Length;
        RefreshListTitle();

        foreach (ExtensionStatus package in data.Catalog.Packages)
        {
            ExtensionSourceError? sourceError = data.Catalog.SourceErrors.FirstOrDefault(error => error.ExtensionId == package.Id);
            // Maps the host's state value to a display label, with a default label for any
            // unrecognised state.
            string stateText = package.State switch
            {
                var value when value == UiStrings.jm() || value == UiStrings.gz() => UiStrings.Lu(),
                var value when value == UiStrings.LT() => UiStrings.LV(),
                var value when value == UiStrings.Lt() => UiStrings.Lv(),
                var value when value == UiStrings.Hs() => UiStrings.LW(),
                var value when value == UiStrings.LU() => UiStrings.Lw(),
                var value when value == UiStrings.Ls() => UiStrings.LX(),
                _ => UiStrings.Lx(),
            };
            // This state replaces whatever label the switch chose.
            if (package.State == UiStrings.LY()) stateText = UiStrings.Ly();
            bool needsCode = package.HasCode && !package.CodeAllowed;
            // A source error overrides the state label: one specific state keeps its own label,
            // and every other state gets the error label.
            if (sourceError is not null) stateText = package.State == UiStrings.Ls() ? UiStrings.LX() : UiStrings.LZ();
            // Applied packages get a muted heading and are the only ones whose connection pages
            // are built.
            bool applied = package.State == UiStrings.jm() || package.State == UiStrings.gz();
            Panel body;
            WrapPanel actions;
            (body, actions, _) = Row(rows, package.Id, package.Name, stateText,
                sourceError is not null || package.Error.Length > 0, applied,
                package.Version);

            // The body lists the id, then description, author, contribution counts and errors,
            // each shown only when it has content.
            TextBlock idRow = ThemeHelper.CreateTextBlock(package.Id, 12, true);
            idRow.Margin = new Thickness(0, 0, 0, 6);
            body.Children.Add(idRow);
            if (package.Description.Length > 0)
            {
                TextBlock description = ThemeHelper.CreateTextBlock(package.Description, 13, false);
                description.Margin = new Thickness(0, 0, 0, 6);
                body.Children.Add(description);
            }
            if (package.Author.Length > 0)
            {
                TextBlock authorRow = ThemeHelper.CreateTextBlock(package.Author, 12, true);
                authorRow.Margin = new Thickness(0, 0, 0, 6);
                body.Children.Add(authorRow);
            }
            TextBlock counts = ThemeHelper.CreateTextBlock(Localizer.Format(UiStrings.Lz(), new object[] { package.WidgetTypes.Length, package.WristPageCount, package.ToolbarActionCount }), 12, true);
            counts.Margin = new Thickness(0, 0, 0, 10);
            // Counts appear only when the package contributes at least one widget type, wrist page
            // or toolbar action.
            if (package.WidgetTypes.Length + package.WristPageCount + package.ToolbarActionCount > 0) body.Children.Add(counts);
            if (package.Error.Length > 0)
            {
                TextBlock diagnostic = ThemeHelper.CreateTextBlock(package.Error, 12, false);
                diagnostic.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.Hj());
                diagnostic.Margin = new Thickness(0, 0, 0, 10);
                body.Children.Add(diagnostic);
            }
            // A source error is printed only when its message differs from the package error
            // already shown above.
            if (sourceError is not null && sourceError.Message != package.Error)
            {
                RenderSourceError(body, sourceError);
            }

            // Created for every package so the toggle action can read it, but added to the body
            // only when the package has code that is not yet allowed. When the box is not shown,
            // IsChecked stays unchecked.
            CheckBox allow = new()
            {
                Content = ThemeHelper.CreateTextBlock(UiStrings.gx(), 12, true),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 10),
            };
            AutomationProperties.SetAutomationId(allow, UiStrings.lA() + package.Id);
            if (needsCode) body.Children.Add(allow);
            // A note appears when the package has management pages, or instance pages on one
            // particular surface.
            if (package.ManagementPages.Count > 0 || package.InstanceManagementPages.Any(page => page.Surfaces.Contains(UiStrings.agu())))
            {
                TextBlock managementNote = ThemeHelper.CreateTextBlock(UiStrings.la(), 12, true);
                managementNote.Margin = new Thickness(0, 0, 0, 10);
                body.Children.Add(managementNote);
            }
            if (applied)
            {
                // Each connection page gets an editor bound to a draft that is reused across
                // renders for the same package and page key.
                foreach (KeyValuePair<string, string> page in package.ConnectionPages)
                {
                    string hostId = package.Id + UiStrings.jr() + page.Key;
                    if (!connectionDrafts.TryGetValue(hostId, out ExtensionFormState? draft))
                    {
                        connectionDrafts[hostId] = draft = new ExtensionFormState();
                    }
                    ManagementPage connection = new(package.Id, page.Key, request, log, draft, null, true);
                    AutomationProperties.SetAutomationId(connection, UiStrings.lB() + hostId);
                    connectionEditors.Add(connection);
                    body.Children.Add(connection);
                }
            }
            // Both operands are plain booleans, so the non-short-circuit & gives the same result
            // as &&.
            bool permissionRequired = package.State == UiStrings.LU() & needsCode;
            // The label has three cases: permission required, enabled, or disabled.
            AddAction(actions, permissionRequired ? UiStrings.lc() : package.Enabled ? UiStrings.lC() : UiStrings.lb(), () =>
            {
                // When code needs consent, enabling without the allow box ticked sends nothing. It
                // expands the row and focuses the box instead, and BusyAsync's refresh follows.
                if (needsCode && (!package.Enabled | permissionRequired) && allow.IsChecked != true)
                {
                    SetExpanded(package.Id, true);
                    allow.Focus();
                    return Task.CompletedTask;
                }
                // The flag sent is true when enabling or re-granting. For example, an enabled
                // package whose permission is not required sends false, which disables it, with
                // the allow box state as the second flag.
                return CallAsync(UiStrings.gg(), new ExtensionRequestPayload(package.Id, UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(),
                    !package.Enabled | permissionRequired, allow.IsChecked == true, default));
            }, UiStrings.gw() + package.Id);

            // An extra button row appears only for the one state that offers a separate action, or
            // when an update exists.
            if (package.State == UiStrings.Hs() || package.HasUpdate)
            {
                WrapPanel updates = new() { Margin = new Thickness(0, 0, 0, 10) };
                body.Children.Add(updates);
                if (package.State == UiStrings.Hs())
                {
                    AddAction(updates, UiStrings.lD(), () => CallAsync(UiStrings.gg(), new ExtensionRequestPayload(package.Id, UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(),
                        true, allow.IsChecked == true, default)), UiStrings.Ht() + package.Id);
                }
                if (package.HasUpdate)
                {
                    AddAction(updates, UiStrings.ld(), () => CallAsync(UiStrings.aUg(), new ExtensionRequestPayload(package.Id, UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(),
                        false, false, default)), UiStrings.HU() + package.Id);
                }
            }
            body.Children.Add(ThemeHelper.CreateDivider(new Thickness(0, 2, 0, 12)));

            // Two columns: feature toggles and capability grants on the left, contributions and
            // providers on the right. ApplyConfigurationLayout moves the right pane below the left
            // one on narrow widths.
            Grid configuration = new();
            configuration.ColumnDefinitions.Add(new ColumnDefinition());
            configuration.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel permissions = new() { Margin = new Thickness(0, 0, 20, 0) };
            StackPanel settings = new();
            if (package.Features.Length > 0)
            {
                TextBlock heading = ThemeHelper.CreateTextBlock(UiStrings.lE(), 13, false);
                heading.FontWeight = FontWeights.SemiBold;
                heading.Margin = new Thickness(0, 0, 0, 6);
                permissions.Children.Add(heading);
            }
            configuration.Children.Add(permissions);
            Grid.SetColumn(settings, 1);
            configuration.Children.Add(settings);
            body.Children.Add(configuration);
            // Layout is applied on every size change, so the first arrangement happens after the
            // grid is first measured; until then settings sits in column 1.
            configuration.SizeChanged += (_, _) => ApplyConfigurationLayout();

            void ApplyConfigurationLayout()
            {
                // Stack the grid when the visible pane is narrow.
                bool stacked = configuration.ActualWidth < 650d;
                // For example, at 600 pixels the second column collapses to zero width and
                // settings moves to row 1, column 0; at 700 pixels it returns to the star column
                // beside permissions.
                configuration.ColumnDefinitions[1].Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                // The two auto rows are added once and then reused on later size changes.
                if (configuration.RowDefinitions.Count == 0)
                {
                    configuration.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    configuration.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                Grid.SetRow(settings, stacked ? 1 : 0);
                Grid.SetColumn(settings, stacked ? 0 : 1);
                permissions.Margin = stacked ? new Thickness(0, 0, 0, 14) : new Thickness(0, 0, 20, 0);
            }
            foreach (FeatureStatus feature in package.Features)
            {
                CheckBox toggle = new()
                {
                    Content = new TextBlock { Text = feature.Title, TextWrapping = TextWrapping.Wrap },
                    IsChecked = feature.Enabled,
                    Margin = new Thickness(0, 3, 0, 3),
                };
                AutomationProperties.SetAutomationId(toggle, UiStrings.le() + package.Id + UiStrings.jr() + feature.Id);
                // Each toggle sends the feature id and its new checked state, then BusyAsync
                // refreshes the rows.
                toggle.Click += async (_, _) =>
                {
                    await BusyAsync(() => CallAsync(UiStrings.HE(), new ExtensionRequestPayload(package.Id, UiStrings.Bx(), feature.Id, UiStrings.Bx(),
                        toggle.IsChecked == true, false, default)));
                };
                permissions.Children.Add(toggle);
            }

            if (package.RequestedCapabilities.Length > 0)
            {
                TextBlock capabilityHeading = ThemeHelper.CreateTextBlock(UiStrings.lF(), 13, false);
                capabilityHeading.FontWeight = FontWeights.SemiBold;
                // The capability heading gets top spacing only when the feature toggles appear
                // above it.
                capabilityHeading.Margin = new Thickness(0, package.Features.Length > 0 ? 12 : 0, 0, 6);
                permissions.Children.Add(capabilityHeading);
                foreach (string capability in package.RequestedCapabilities)
                {
                    // Known capability ids map to labels; any other id is shown as its raw text.
                    string capabilityLabel = capability switch
                    {
                        var value when value == UiStrings.lf() => UiStrings.lm(),
                        var value when value == UiStrings.lH() => UiStrings.lN(),
                        var value when value == UiStrings.lh() => UiStrings.ln(),
                        var value when value == UiStrings.lJ() => UiStrings.lO(),
                        var value when value == UiStrings.lG() => UiStrings.lo(),
                        var value when value == UiStrings.lI() => UiStrings.lP(),
                        var value when value == UiStrings.lj() => UiStrings.lp(),
                        var value when value == UiStrings.li() => UiStrings.lQ(),
                        var value when value == UiStrings.lK() => UiStrings.lq(),
                        var value when value == UiStrings.lL() => UiStrings.lR(),
                        var value when value == UiStrings.ll() => UiStrings.lr(),
                        var value when value == UiStrings.lM() => UiStrings.lS(),
                        var value when value == UiStrings.lg() => UiStrings.ls(),
                        var value when value == UiStrings.lk() => UiStrings.lT(),
                        var value when value == UiStrings.bY() => UiStrings.lt(),
                        var value when value == UiStrings.bz() => UiStrings.lU(),
                        var value when value == UiStrings.CA() => UiStrings.lu(),
                        var value when value == UiStrings.by() => UiStrings.lV(),
                        var value when value == UiStrings.bZ() => UiStrings.lv(),
                        _ => capability,
                    };
                    CheckBox grant = new()
                    {
                        Content = Localizer.Translate(capabilityLabel),
                        IsChecked = package.GrantedCapabilities.Contains(capability),
                        Margin = new Thickness(0, 3, 0, 3),
                    };
                    // These two capabilities override the mapped label after the switch.
                    if (capability == UiStrings.lW()) grant.Content = Localizer.Translate(UiStrings.lw());
                    if (capability == UiStrings.bx()) grant.Content = Localizer.Translate(UiStrings.lX());
                    AutomationProperties.SetAutomationId(grant, UiStrings.lx() + package.Id + UiStrings.jr() + capability);
                    // Grant and revoke send the capability id with the box's new state.
                    grant.Click += async (_, _) =>
                    {
                        await BusyAsync(() => CallAsync(UiStrings.aUh(), new ExtensionRequestPayload(package.Id, UiStrings.Bx(), capability, UiStrings.Bx(),
                            grant.IsChecked == true, false, default)));
                    };
                    permissions.Children.Add(grant);
                }
            }

            // Contributions are rendered before providers, so the provider section's top margin
            // depends on whether contributions added anything.
            RenderContributions(settings, package.Id, data);
            RenderDynamicContent(settings, package.Id, data);

            // Bundled packages get no uninstall button; ArrangeActionRow reserves the space
            // instead.
            if (!package.IsBundled)
            {
                Button uninstall = ThemeHelper.CreateButton(UiStrings.hc(), false);
                AutomationProperties.SetAutomationId(uninstall, UiStrings.gt() + package.Id);
                uninstall.Content = ThemeHelper.CreateIconText(UiStrings.ia(), 16, UiStrings.dR());
                uninstall.ToolTip = Localizer.Translate(UiStrings.hc());
                AutomationProperties.SetName(uninstall, Localizer.Translate(UiStrings.hc()));
                uninstall.HorizontalAlignment = HorizontalAlignment.Left;
                // Two-step delete: the first click arms this button and shows the confirm tooltip,
                // and a second click on the same armed button sends the uninstall with ClearData
                // and DeleteSource set.
                uninstall.Click += async (_, _) =>
                {
                    if (busy) return;
                    if (pendingDelete != uninstall)
                    {
                        ClearDelete();
                        pendingDelete = uninstall;
                        uninstall.Appearance = ControlAppearance.Primary;
                        uninstall.ToolTip = Localizer.Translate(UiStrings.Bad());
                        AutomationProperties.SetName(uninstall, Localizer.Translate(UiStrings.Bad()));
                        return;
                    }
                    // The id is dropped from the expanded set first, so a later package with the
                    // same id does not render open.
                    expandedPackages.Remove(package.Id);
                    await BusyAsync(() => CallAsync(UiStrings.aUH(), new ExtensionRequestPayload(package.Id, UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(), false, false, default)
                        { ClearData = true, DeleteSource = true }));
                };
                actions.Children.Add(uninstall);
            }
            actionPanels.Add(actions);
        }

        // Rows for source errors with no package use the error path as their row key, the file
        // name as title, and the path as the id sent in the uninstall request.
        foreach (ExtensionSourceError error in sourceErrors)
        {
            (Panel body, WrapPanel actions, _) = Row(rows, error.Path, Path.GetFileName(error.Path),
                UiStrings.LX(), true, false, UiStrings.Bx());
            RenderSourceError(body, error);
            Button uninstall = ThemeHelper.CreateButton(UiStrings.hc(), false);
            AutomationProperties.SetAutomationId(uninstall, UiStrings.gt() + error.Path);
            uninstall.Content = ThemeHelper.CreateIconText(UiStrings.ia(), 16, UiStrings.dR());
            uninstall.ToolTip = Localizer.Translate(UiStrings.hc());
            AutomationProperties.SetName(uninstall, Localizer.Translate(UiStrings.hc()));
            uninstall.HorizontalAlignment = HorizontalAlignment.Left;
            uninstall.Click += async (_, _) =>
            {
                if (busy) return;
                if (pendingDelete != uninstall)
                {
                    ClearDelete();
                    pendingDelete = uninstall;
                    uninstall.Appearance = ControlAppearance.Primary;
                    uninstall.ToolTip = Localizer.Translate(UiStrings.Bad());
                    AutomationProperties.SetName(uninstall, Localizer.Translate(UiStrings.Bad()));
                    return;
                }
                expandedPackages.Remove(error.Path);
                await BusyAsync(() => CallAsync(UiStrings.aUH(), new ExtensionRequestPayload(error.Path, UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(), false, false, default)
                    { ClearData = true, DeleteSource = true }));
            };
            actions.Children.Add(uninstall);
            actionPanels.Add(actions);
        }

        // Sized after all rows exist, because the column widths depend on the widest button across
        // every row.
        SynchronizeActions(actionPanels);
        if (rows.Children.Count == 0)
        {
            TextBlock empty = ThemeHelper.CreateTextBlock(UiStrings.lY(), 13, true);
            empty.Margin = new Thickness(14);
            rows.Children.Add(empty);
        }
        else if (rows.Children[rows.Children.Count - 1] is Border finalRow)
        {
            finalRow.BorderThickness = new Thickness(0);
        }
        // The previously armed button belongs to the discarded rows, so the reference is cleared.
        ClearDelete();
        packages.Children.Clear();
        packages.Children.Add(ThemeHelper.CreateClippedGroup(rows));
    }

    /// <summary>
    /// Builds one expandable card, registers it in packageRows under packageId, and returns the
    /// body panel and the actions panel for the caller to fill. A repeated id replaces the earlier
    /// map entry.
    /// </summary>
    private (StackPanel Content, WrapPanel Actions, ExpanderCard Row) Row(
        Panel parent, string packageId, string label, string state, bool error, bool muted = false, string version = "")
    {
        string id = packageId;
        TextBlock title = ThemeHelper.CreateTextBlock(label, 14, false);
        title.MinWidth = 64;
        title.FontWeight = FontWeights.SemiBold;
        title.ToolTip = label;
        AutomationProperties.SetAutomationId(title, UiStrings.ly() + id);
        TextBlock heading = ThemeHelper.CreateTextBlock(state, 12, true);
        heading.ToolTip = Localizer.Translate(state);
        StackPanel transient = new() { Margin = new Thickness(16, 14, 16, 12) };
        // Expansion is restored from expandedPackages, which lets an open row stay open across a
        // rebuild.
        transient.Visibility = expandedPackages.Contains(id) ? Visibility.Visible : Visibility.Collapsed;
        ExpanderCard row = ThemeHelper.CreateStatusIndicator(title, heading, transient, 0, true);
        packageRows[id] = row;
        AutomationProperties.SetAutomationId(row, UiStrings.lZ() + id);
        AutomationProperties.SetAutomationId(row.Header, UiStrings.gs() + id);
        AutomationProperties.SetName(row.Header, label);
        AutomationProperties.SetAutomationId(row.Version, UiStrings.lz() + id);
        row.Version.Text = version;
        row.Version.ToolTip = version;
        row.Version.Visibility = string.IsNullOrEmpty(version) ? Visibility.Collapsed : Visibility.Visible;
        // Error colour wins over the muted colour when both apply.
        if (error) heading.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.Hj());
        else if (muted) heading.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.En());
        AutomationProperties.SetAutomationId(heading, UiStrings.MA() + id);
        AutomationProperties.SetAutomationId(transient, UiStrings.Ma() + id);
        row.Header.Click += (_, _) =>
        {
            // Clicks are ignored during actions or fetches, and for cards no longer inside this
            // panel, such as rows from a render that was already replaced.
            if (busy || polling || !IsAncestorOf(row)) return;
            ClearDelete();
            SetExpanded(id, !row.IsExpanded);
        };

        parent.Children.Add(row);
        return (transient, row.Actions, row);
    }

    // Every row reserves the widest action widths so buttons line up across rows.
    private static void SynchronizeActions(IReadOnlyList<WrapPanel> rows)
    {
        // Floor widths: columns never shrink below 72 and 64 even when every measured button is
        // narrower.
        double maximumActions = 72;
        double maximumContextual = 64;
        foreach (System.Windows.Controls.Button button in rows.SelectMany(panel => panel.Children.OfType<System.Windows.Controls.Button>()).ToArray())
        {
            string id = AutomationProperties.GetAutomationId(button);
            // Delete buttons are skipped; they get a fixed 32 width.
            if (id.StartsWith(UiStrings.gt(), StringComparison.Ordinal)) continue;

            button.Padding = new Thickness(8, 4, 8, 4);
            button.MinWidth = 0;
            // Padding and MinWidth are reset first, so the button is measured at its natural width
            // rather than a size left by an earlier pass.
            button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // DesiredSize includes the margin, so the margin is subtracted. For example, a desired
            // width of 88.3 with an 8 right margin gives ceiling(80.3) = 81, which raises the 64
            // floor to 81.
            double desired = Math.Ceiling(button.DesiredSize.Width - button.Margin.Left - button.Margin.Right);
            if (id.StartsWith(UiStrings.MB(), StringComparison.Ordinal)) maximumActions = Math.Max(maximumActions, desired);
            else maximumContextual = Math.Max(maximumContextual, desired);
        }

        foreach (WrapPanel row in rows)
        {
            ArrangeActionRow(row, maximumActions, maximumContextual);
        }
    }

    /// <summary>
    /// Pads a row with invisible spacers for any missing action, toggle or delete button, so the
    /// buttons that are present sit in the same columns as in other rows. The spacer widths add the
    /// 6 right margin set below.
    /// </summary>
    private static void ArrangeActionRow(WrapPanel row, double maximumActions, double maximumContextual)
    {
        bool hasDelete = row.Children.OfType<System.Windows.Controls.Button>().Any(button =>
            AutomationProperties.GetAutomationId(button).StartsWith(UiStrings.gt(), StringComparison.Ordinal));
        bool hasAction = row.Children.OfType<System.Windows.Controls.Button>().Any(button =>
            AutomationProperties.GetAutomationId(button).StartsWith(UiStrings.MB(), StringComparison.Ordinal));
        bool hasToggle = row.Children.OfType<System.Windows.Controls.Button>().Any(button =>
            AutomationProperties.GetAutomationId(button).StartsWith(UiStrings.gw(), StringComparison.Ordinal));
        if (!hasAction)
        {
            row.Children.Insert(0, new Border { Width = maximumActions + 6, IsHitTestVisible = false });
        }
        if (!hasToggle)
        {
            // Index 1 always exists here: either the action spacer was just inserted at 0, or a
            // matching button is already present.
            row.Children.Insert(1, new Border { Width = maximumContextual + 6, IsHitTestVisible = false });
        }
        if (!hasDelete)
        {
            // 38 equals the fixed delete width of 32 plus its 6 margin.
            row.Children.Add(new Border { Width = 38, IsHitTestVisible = false });
        }

        foreach (System.Windows.Controls.Button button in row.Children.OfType<System.Windows.Controls.Button>())
        {
            string id = AutomationProperties.GetAutomationId(button);
            bool fixedDestructive = id.StartsWith(UiStrings.gt(), StringComparison.Ordinal);
            bool action = id.StartsWith(UiStrings.MB(), StringComparison.Ordinal);
            button.Margin = new Thickness(0, 0, 6, 0);
            button.Padding = fixedDestructive ? new Thickness(6) : new Thickness(8, 4, 8, 4);
            button.MinWidth = 0;
            button.Width = fixedDestructive ? 32 : action ? maximumActions : maximumContextual;
            button.MinHeight = 30;
            button.Height = 32;
            // The tooltip takes the full content before plain text is wrapped in a trimming
            // TextBlock, so truncated labels remain readable on hover.
            if (!fixedDestructive) button.ToolTip = button.Content;
            if (action) button.ToolTip = Localizer.Translate(UiStrings.Mb());
            if (button.Content is string text)
            {
                button.Content = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
            }
        }
    }

    /// <summary>
    /// Adds the failing path, then the error message in the error colour.
    /// </summary>
    private static void RenderSourceError(Panel settings, ExtensionSourceError error)
    {
        TextBlock path = ThemeHelper.CreateTextBlock(error.Path, 12, true);
        path.Margin = new Thickness(0, 0, 0, 6);
        settings.Children.Add(path);

        TextBlock message = ThemeHelper.CreateTextBlock(error.Message, 13, false);
        message.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.Hj());
        message.Margin = new Thickness(0, 0, 0, 10);
        settings.Children.Add(message);
    }

    /// <summary>
    /// Adds one selector per provider slot this extension serves. The default entry is selected
    /// first, then replaced by whichever listed provider the catalog marks as selected.
    /// </summary>
    private void RenderDynamicContent(Panel settings, string extension, CatalogModel data)
    {
        HostProviderState[] slots = data.Catalog.Providers.Where(slot => slot.ExtensionId == extension).ToArray();
        if (slots.Length == 0)
        {
            return;
        }

        StackPanel providers = new() { Margin = new Thickness(0, settings.Children.Count > 0 ? 14 : 0, 0, 0) };
        settings.Children.Add(providers);
        TextBlock heading = ThemeHelper.CreateTextBlock(UiStrings.MC(), 13, false);
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, 0, 0, 6);
        providers.Children.Add(heading);
        foreach (IGrouping<string, HostProviderState> slot in slots.GroupBy(slot => slot.Slot))
        {
            providers.Children.Add(ThemeHelper.CreateTextBlock(HostProviderSlots.Title(slot.Key), 12.5, true));
            ComboBox select = new() { Margin = new Thickness(0, 4, 0, 10) };
            ComboBoxItem automatic = new() { Content = Localizer.Translate(UiStrings.Mc()), Tag = UiStrings.Bx() };
            select.Items.Add(automatic);
            select.SelectedItem = automatic;
            // Providers from other extensions are listed only when currently selected, so the
            // active choice is visible even if this extension does not own it.
            foreach (HostProviderState provider in data.Catalog.Providers.Where(candidate =>
                candidate.Slot == slot.Key && (candidate.ExtensionId == extension || candidate.Selected)))
            {
                ComboBoxItem item = new()
                {
                    Content = provider.Title + (provider.Available ? UiStrings.Bx() : UiStrings.ib() + Localizer.Translate(UiStrings.MD())),
                    Tag = provider.Key,
                    IsEnabled = provider.Available
                };
                select.Items.Add(item);
                // If several listed providers report Selected, the last one wins.
                if (provider.Selected) select.SelectedItem = item;
            }
            AutomationProperties.SetAutomationId(select, UiStrings.Md() + extension + UiStrings.jr() + slot.Key);
            // The handler is attached after the initial selection is set, so building the list
            // sends no request. Disabled items are ignored, and the default item sends its own
            // tag.
            select.SelectionChanged += async (_, _) =>
            {
                if (select.SelectedItem is ComboBoxItem { Tag: string key, IsEnabled: true })
                {
                    await BusyAsync(() => CallAsync(UiStrings.aUI(), new ExtensionRequestPayload(key, UiStrings.Bx(), slot.Key, UiStrings.Bx(), false, false, default)));
                }
            };
            providers.Children.Add(select);
        }
    }

    /// <summary>
    /// Shows this extension's contribution entries for the selected workspace, each with a selector
    /// to assign an instance or remove the entry.
    /// </summary>
    private void RenderContributions(Panel settings, string extension, CatalogModel data)
    {
        ExtensionWorkspace[] workspaces = data.Workspaces;
        if (workspaces.Length == 0)
        {
            return;
        }
        if (!workspaces.Any(space => space.Id == selectedWorkspace))
        {
            // A workspace that disappeared from the catalog falls back to the first one.
            selectedWorkspace = workspaces[0].Id;
        }
        // Single requires exactly one workspace with the selected id.
        ExtensionWorkspace workspace = workspaces.Single(space => space.Id == selectedWorkspace);
        ContributionItem[] entries = workspace.Entries.Where(entry => entry.ExtensionId == extension).ToArray();
        if (entries.Length == 0)
        {
            return;
        }
        TextBlock sectionHeading = ThemeHelper.CreateTextBlock(UiStrings.ME(), 13, false);
        sectionHeading.FontWeight = FontWeights.SemiBold;
        sectionHeading.Margin = new Thickness(0, 0, 0, 6);
        settings.Children.Add(sectionHeading);
        // When every entry is typed, unassigned, and has no instances of its type, only a note is
        // shown, because there is nothing to choose.
        if (entries.All(entry => entry.TypeId is not null && !entry.Selected.HasValue && entry.SelectedCount == 0
            && !data.Catalog.Instances.Any(host => host.ExtensionId == extension && host.TypeId == entry.TypeId)))
        {
            settings.Children.Add(ThemeHelper.CreateTextBlock(UiStrings.Me(), 12.5, true));
            return;
        }
        ComboBox spaces = new()
        {
            ItemsSource = data.Workspaces,
            DisplayMemberPath = UiStrings.MF(),
            SelectedValuePath = UiStrings.LN(),
            SelectedValue = selectedWorkspace,
            Margin = new Thickness(0, 2, 0, 10)
        };
        // Switching workspace re-renders from the cached data without a request. The check on a
        // changed value stops a reentrant render from the initial selection.
        spaces.SelectionChanged += (_, _) =>
        {
            if (spaces.SelectedValue is Guid changed && changed != selectedWorkspace)
            {
                selectedWorkspace = changed;
                RenderCatalog(data);
            }
        };
        AutomationProperties.SetAutomationId(spaces, UiStrings.Mf() + extension);
        settings.Children.Add(spaces);
        foreach (ContributionItem entry in entries)
        {
            settings.Children.Add(ThemeHelper.CreateTextBlock(Localizer.Format(entry.Kind == UiStrings.WristWindow() ? UiStrings.Mg() : UiStrings.MG(), new object[] { entry.Title }), 12.5, true));
            // The first choice is the removal option; Remove separates it from other choices that
            // also carry Guid.Empty.
            List<ChoiceItem> choices = [new(Guid.Empty, Localizer.Translate(UiStrings.MH()), true)];
            if (entry.TypeId is null)
            {
                // An entry without a type offers its own title as one add choice with Guid.Empty.
                choices.Add(new ChoiceItem(Guid.Empty, entry.Title, false));
            }
            else
            {
                choices.AddRange(data.Catalog.Instances
                    .Where(host => host.ExtensionId == extension && host.TypeId == entry.TypeId)
                    .Select(host => new ChoiceItem(host.Id, host.Name, false)));
            }
            // A selected id that matches no offered choice gets a placeholder, so the selector can
            // still show the current assignment.
            if (entry.Selected is Guid missing)
            {
                if (!choices.Any(choice => !choice.Remove && choice.Id == missing))
                {
                    choices.Add(new ChoiceItem(missing, Localizer.Translate(UiStrings.Mh()), false));
                }
            }
            ComboBox select = new()
            {
                ItemsSource = choices,
                DisplayMemberPath = UiStrings.MI(),
                Margin = new Thickness(0, 4, 0, 8),
            };
            if (entry.Selected is Guid selected)
            {
                // Matching skips the removal choice, so a Selected value of Guid.Empty selects the
                // entry's own choice rather than the removal option.
                select.SelectedItem = choices.FirstOrDefault(choice => !choice.Remove && choice.Id == selected);
            }
            else
            {
                // With zero or one assignment the removal option shows as current; with more,
                // nothing is selected and the summary text below is shown instead.
                select.SelectedItem = entry.SelectedCount <= 1 ? choices[0] : null;
            }
            if (entry.SelectedCount > 1)
            {
                select.IsEditable = true;
                select.IsReadOnly = true;
                select.Text = Localizer.Translate(UiStrings.Mi());
            }
            AutomationProperties.SetAutomationId(select, UiStrings.MJ() + extension + UiStrings.jr() + entry.Kind + UiStrings.jr() + entry.Id);
            // Attached after the initial selection, so only user changes send a request with the
            // choice id, the remove flag and the workspace id.
            select.SelectionChanged += async (_, _) =>
            {
                if (select.SelectedItem is ChoiceItem choice)
                {
                    await BusyAsync(() => CallAsync(UiStrings.CE(), new ContributionChange(
                        entry.Kind, extension, entry.Id, choice.Id, choice.Remove, workspace.Id)));
                }
            };
            settings.Children.Add(select);
        }
    }

    /// <summary>
    /// Item in a contribution selector. Remove marks the clearing option and is sent as the removal
    /// flag.
    /// </summary>
    private sealed record ChoiceItem(Guid Id, string Title, bool Remove = false);
}
