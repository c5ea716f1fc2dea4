/*
 * Hosts one extension management page as a WPF panel that polls the host for page snapshots,
 * renders each snapshot's node document into reusable controls and sends user actions back. Every
 * host call goes through the injected request delegate as an operation name plus a JSON-serialized
 * payload. PollAsync fetches and applies snapshots, Render and BuildControl reconcile the cached
 * control tree against the document, and InvokeAsync validates and sends an action and then polls
 * again. Loaded, Unloaded and visibility changes drive ResumeAsync and Suspend, which bump
 * attachmentGeneration so that late results from an earlier attachment are dropped and their view
 * is closed. Host-rendered surfaces, shown through SurfacePresenter, can take the place of the
 * document body or fill image nodes.
 */
namespace App
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using App.Host;
    using Launcher;
    using Localization;
    using MitaFen.ExtensionContracts;
    using MitaFen.Extensions;

    sealed class ManagementPage : StackPanel, IDisposable
    {
        /// <summary>
        /// Takes an operation name and a JSON payload and returns the host's result; every exchange
        /// with the host in this class goes through it.
        /// </summary>
        readonly Func<string, string, Task<OperationResult>> request;

        /// <summary>
        /// Receives full exception text; every call site uses null-conditional invocation.
        /// </summary>
        readonly Action<string> log;

        readonly string extension;

        readonly string page;

        /// <summary>
        /// When set, the page has no back button and no title, uses a plain border body, and the id
        /// travels on every ViewRequest built by CreateRequest.
        /// </summary>
        readonly Guid? instanceId;

        /// <summary>
        /// Ticks every 300 ms at background priority and calls RefreshIfDue(true), which skips the
        /// lease check; it runs only between ResumeAsync and Suspend or Dispose.
        /// </summary>
        readonly DispatcherTimer instancePoll;

        readonly TextBlock status = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 13d, true);

        readonly Border body;

        readonly TextBlock title = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 15d, false);

        /// <summary>
        /// Built controls keyed by node id, with the Signature each was built from; a control is
        /// reused across renders while its node's signature is unchanged.
        /// </summary>
        readonly Dictionary<string, (string Signature, FrameworkElement Control)> controls = [];

        /// <summary>
        /// Parent id of every node in the last rendered document, compared by Render to find nodes
        /// that moved to another container.
        /// </summary>
        Dictionary<string, string?> controlParents = [];

        readonly ExtensionFormState form;

        /// <summary>
        /// Latest snapshot from the host; null before the first poll, after Suspend or Dispose, and
        /// after certain poll errors, and its presence decides which operation PollAsync sends.
        /// </summary>
        ManagementPageSnapshot? snapshot;

        /// <summary>
        /// Set 5 seconds after each successful poll; RefreshIfDue without the changed flag polls
        /// only after it has passed.
        /// </summary>
        DateTime nextLease;

        /// <summary>
        /// True while InvokeAsync runs; together with polling it makes IsBusy, which blocks new
        /// polls and actions.
        /// </summary>
        bool busy;

        bool polling;

        bool disposed;

        /// <summary>
        /// Starts true so nothing is sent to the host until ResumeAsync runs after the panel is
        /// loaded and visible.
        /// </summary>
        bool suspended = true;

        /// <summary>
        /// True while Render or BuildControl update controls, so that events raised by those
        /// programmatic changes are ignored by TryGetLiveNode instead of being treated as user
        /// edits.
        /// </summary>
        bool patching;

        /// <summary>
        /// Whether the current snapshot is on screen, either as a rendered document or as a surface
        /// frame; an unchanged poll enables the body only when it is true.
        /// </summary>
        bool hasRendered;

        /// <summary>
        /// Incremented on every resume, suspend and dispose; async work captures it first and
        /// discards its result if it changed while awaiting.
        /// </summary>
        long attachmentGeneration;

        /// <summary>
        /// True when the shown error came from a user action; successful polls then keep the status
        /// visible, and only a successful action clears it.
        /// </summary>
        bool operationError;

        /// <summary>
        /// Environment.TickCount64 value at which PollAsync began waiting for a view to appear;
        /// zero means it is not waiting.
        /// </summary>
        long waitingSince;

        /// <summary>
        /// Completed when the current PollAsync finishes; ResumeAsync and InvokeAsync await it
        /// because PollAsync returns at once while another poll runs.
        /// </summary>
        TaskCompletionSource? refreshDone;

        /// <summary>
        /// The in-flight action send, awaited by ClosePageAsync so the close request goes after the
        /// action.
        /// </summary>
        Task<OperationResult>? pendingInvoke;

        /// <summary>
        /// One SurfacePresenter per image node id, created by StreamDocumentSurface and disposed
        /// when its node is rebuilt, removed or released.
        /// </summary>
        readonly Dictionary<string, SurfacePresenter> documentSurfaceInputs = [];

        /// <summary>
        /// Whole-page presenter created by AttachSurfaceAsync; while it exists Render is skipped
        /// and its frames replace the body content.
        /// </summary>
        SurfacePresenter? surfacePresentation;

        (Guid View, Guid Activation, long Context)? surfacePresentationContext;

        /// <summary>
        /// Raised when the user leaves, either directly or after choosing to drop a draft.
        /// </summary>
        internal event Action? Back;

        internal bool IsBusy => busy || polling;

        internal bool HasDraft => form.IsDirty;

        internal Exception? LastError { get; private set; }

        /// <summary>
        /// Layout depends on mode: a standalone page gets back button, title, status and body card;
        /// an embedded page gets title, status and a plain border; an instance page gets only
        /// status and a plain border.
        /// </summary>
        internal ManagementPage(string extension, string page, Func<string, string, Task<OperationResult>> request, Action<string> log, ExtensionFormState? form = null, Guid? instanceId = null, bool embedded = false)
        {
            this.extension = extension;
            this.page = page;
            this.request = request;
            this.log = log;
            this.form = form ?? new();
            this.instanceId = instanceId;
            body = instanceId is not null || embedded
                ? new Border { Child = new StackPanel(), Margin = new(0, 0, 0, 8) }
                : ThemeHelper.CreateCard(new StackPanel(), null);
            var back = ThemeHelper.CreateButton(UiStrings.La(), false);
            back.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetAutomationId(back, UiStrings.LB());
            // With a dirty form and the matching close policy, the first click shows a two-button
            // choice row instead of leaving.
            back.Click += (_, _) =>
            {
                if (this.form.IsDirty && this.form.ClosePolicy == UiStrings.LO())
                {
                    status.Text = Localizer.Translate(UiStrings.Lo());
                    status.Visibility = Visibility.Visible;
                    // A choice row is already shown, so repeated clicks add no second row.
                    if (Children.OfType<WrapPanel>().Any())
                        return;
                    var choices = new WrapPanel();
                    var save = ThemeHelper.CreateButton(UiStrings.LP(), false);
                    save.Click += (_, _) =>
                    {
                        // The first choice resets the whole form before raising Back; the second
                        // removes the row and hides the status, staying on the page.
                        this.form.Reset(null);
                        Back?.Invoke();
                    };
                    var discard = ThemeHelper.CreateButton(UiStrings.Lp(), false);
                    discard.Click += (_, _) =>
                    {
                        Children.Remove(choices);
                        status.Visibility = Visibility.Collapsed;
                    };
                    choices.Children.Add(save);
                    choices.Children.Add(discard);
                    // Index 1 puts the row right after the back button, which exists only in the
                    // standalone layout where this handler can fire.
                    Children.Insert(1, choices);
                    return;
                }
                Back?.Invoke();
            };
            if (instanceId is null && !embedded)
                Children.Add(back);
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = instanceId is not null || embedded ? new(0, 0, 0, 10) : new(0, 14, 0, 12);
            if (instanceId is null)
                Children.Add(title);
            status.Margin = new(0, 0, 0, 10);
            status.Visibility = Visibility.Collapsed;
            Children.Add(status);
            Children.Add(body);
            // Loading resumes the page, unloading or hiding suspends it, and becoming visible
            // again resumes only when the panel is still loaded.
            Loaded += async (_, _) => await ResumeAsync().ConfigureAwait(true);
            Unloaded += (_, _) => Suspend();
            IsVisibleChanged += async (_, _) =>
            {
                if (!IsVisible)
                {
                    Suspend();
                    return;
                }
                if (IsLoaded) await ResumeAsync().ConfigureAwait(true);
            };
            // This DispatcherTimer constructor starts the timer, so it is stopped at once and
            // polling begins only in ResumeAsync.
            instancePoll = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Background, delegate { RefreshIfDue(true); }, Dispatcher);
            instancePoll.Stop();
        }

        async Task ResumeAsync()
        {
            // Runs only on a transition from suspended to attached while loaded and visible, so
            // repeated Loaded and visibility events do not start extra polls.
            if (disposed || !suspended || !IsLoaded || !IsVisible) return;
            suspended = false;
            attachmentGeneration++;
            instancePoll?.Start();
            // A poll from the previous attachment may still be running; waiting for it lets the
            // following PollAsync call start instead of returning early on IsBusy.
            if (refreshDone is { } done && polling) await done.Task.ConfigureAwait(true);
            await PollAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Width is the panel's actual width, raised to at least 240 and capped at 4096, so 0
        /// before layout becomes 240; height is the window height minus 180, clamped to 120–4096,
        /// and without a window it is 640 − 180 = 460. Without a snapshot the view id is
        /// Guid.Empty, the revisions are 0 and the configuration revision is −1.
        /// </summary>
        ViewRequest CreateRequest(ManagementActionInvocation? action = null)
            => new ViewRequest(extension, page, snapshot?.Context.ViewId ?? Guid.Empty, Math.Clamp((int)Math.Max(ActualWidth, 240d), 240, 4096), Math.Clamp((int)(Window.GetWindow(this)?.ActualHeight ?? 640d) - 180, 120, 4096), LocalizationManager.Current.Code, 1d, action)
            {
                InstanceId = instanceId,
                ViewRevision = snapshot?.View?.Revision ?? 0,
                ActionRevision = snapshot?.Actions.Revision ?? 0,
                ContextRevision = snapshot?.Context.ContextRevision ?? 0,
                ConfigurationRevision = snapshot?.ConfigurationRevision ?? -1,
            };

        async Task<OperationResult> SendAsync(string operation, ViewRequest data)
        {
            // The operation name is prefixed before sending; a failed result is turned into an
            // InvalidOperationException carrying the host's error text, which PollAsync and
            // ShowError compare against known messages.
            var result = await request(UiStrings.Ce() + operation, JsonSerializer.Serialize(data, ExtensionJson.Options)).ConfigureAwait(true);
            if (!result.Ok) throw new InvalidOperationException(result.Error);
            return result;
        }

        internal async void RefreshIfDue(bool changed = false)
        {
            // Because && binds tighter than ||, the lease check applies only when changed is
            // false; timer ticks pass true, so they poll whenever the page is attached, visible
            // and idle.
            if (!IsVisible || suspended || disposed || IsBusy || !changed && DateTime.UtcNow < nextLease) return;
            await PollAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// A message equal to the one InvokeAsync throws for an outdated action is shown as
        /// translated text instead; the visible flag is kept in operationError.
        /// </summary>
        void ShowError(Exception ex, bool visible = false) { operationError = visible; LastError = ex; status.Text = ex.Message == UiStrings.Lb() ? Localizer.Translate(UiStrings.LC()) : ex.Message; status.Visibility = Visibility.Visible; log?.Invoke(ex.ToString()); }

        async Task PollAsync()
        {
            if (IsBusy || suspended || disposed) return;
            // Captured before any await and compared later, so a suspend or resume during the
            // request marks this result as stale.
            long generation = attachmentGeneration;
            polling = true;
            // RunContinuationsAsynchronously keeps awaiters from running inline inside the finally
            // block that completes it.
            refreshDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
            bool waitingForView = false;
            try
            {
                // Without a snapshot the first-view operation is sent; otherwise the other one
                // carries the current revisions, which lets the host answer Unchanged.
                var answer = await SendAsync(snapshot is null ? UiStrings.sd() : UiStrings.aUE(), CreateRequest()).ConfigureAwait(true);
                var result = JsonSerializer.Deserialize<ManagementPageSnapshot>(answer.Data, ExtensionJson.Options)!;
                // The page was detached while waiting, so the view the host just returned is
                // closed with a fixed 640 by 480 request and nothing is applied.
                if (disposed || suspended || generation != attachmentGeneration)
                {
                    await SendAsync(UiStrings.kp(), new ViewRequest(extension, UiStrings.Bx(), result.Context.ViewId, 640, 480, UiStrings.fR(), 1, null)).ConfigureAwait(true);
                    return;
                }
                // A surface lease is attached before applying the snapshot, so the branches below
                // can see whether a surface frame exists.
                await AttachSurfaceAsync(result.Context).ConfigureAwait(true);
                // An unchanged answer keeps the rendered content and replaces only the context, so
                // later requests carry its new revision and ids.
                if (result.Unchanged && snapshot is not null)
                {
                    snapshot = snapshot with { Context = result.Context };
                    nextLease = DateTime.UtcNow.AddSeconds(5);
                    body.IsEnabled = hasRendered;
                    if (hasRendered && !operationError)
                    {
                        LastError = null;
                        status.Visibility = Visibility.Collapsed;
                    }
                    return;
                }
                snapshot = result;
                nextLease = DateTime.UtcNow.AddSeconds(5);
                title.Text = result.Title;
                // Neither a document nor a surface frame is available yet, which makes the code
                // after finally retry.
                waitingForView = result.View is null && (surfacePresentation?.HasFrame != true);
                body.IsEnabled = false;
                hasRendered = false;
                if (result.View is not null)
                {
                    // When a page surface is attached it owns body.Child, so the document is not
                    // rendered into it.
                    if (surfacePresentation is null) Render(result.View.Document);
                    hasRendered = true;
                    body.IsEnabled = true;
                    waitingSince = 0;
                    if (!operationError)
                    {
                        LastError = null;
                        status.Visibility = Visibility.Collapsed;
                    }
                }
                else if (surfacePresentation?.HasFrame == true)
                {
                    hasRendered = true;
                    body.IsEnabled = true;
                    waitingSince = 0;
                    if (!operationError)
                    {
                        LastError = null;
                        status.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors that arrive after the page was detached or reattached are dropped without
                // touching the UI.
                if (!disposed && !suspended && generation == attachmentGeneration)
                {
                    body.IsEnabled = false;
                    // For this set of host messages the snapshot is treated as dead: it is dropped
                    // and its view closed, so the next poll starts over with the first-view
                    // operation.
                    if (ex.Message == UiStrings.aUe() || ex.Message == UiStrings.aUF() || ex.Message == UiStrings.WU() || ex.Message == UiStrings.Kb() || ex.Message == UiStrings.aUf())
                    {
                        var stale = snapshot;
                        snapshot = null;
                        if (stale is not null)
                        {
                            try { await SendAsync(UiStrings.kp(), new ViewRequest(extension, UiStrings.Bx(), stale.Context.ViewId, 640, 480, UiStrings.fR(), 1, null)).ConfigureAwait(true); }
                            catch (Exception releaseError) { log?.Invoke(releaseError.ToString()); }
                        }
                    }
                    ShowError(ex, false);
                }
            }
            finally
            {
                polling = false;
                refreshDone?.TrySetResult();
            }
            // Retries every 60 ms plus the round trip while no view has appeared; waitingSince
            // keeps the first start across retries, so after 5000 ms in total the wait ends with a
            // TimeoutException shown in the status line, and it is reset to zero once a view or
            // frame shows.
            if (waitingForView && !disposed && !suspended && IsVisible)
            {
                if (waitingSince == 0) waitingSince = Environment.TickCount64;
                if (Environment.TickCount64 - waitingSince < 5000)
                {
                    await Task.Delay(60).ConfigureAwait(true);
                    await PollAsync().ConfigureAwait(true);
                }
                else ShowError(new TimeoutException(UiStrings.wn()), false);
            }
        }

        async Task InvokeAsync(string id, JsonElement? supplied = null)
        {
            // Actions are ignored while one runs, while detached, or when no document is shown.
            if (busy || disposed || suspended || snapshot?.View is null)
                return;
            busy = true;
            try
            {
                var node = form.Nodes.SingleOrDefault(n => n.Id == id);
                if (node is null || !node.Enabled) return;
                // Reset nodes are handled locally by resetting that part of the form and
                // re-rendering; no host call and no poll follow.
                if (node.Reset) { form.Reset(id); Render(snapshot!.View!.Document); return; }
                if (node.ActionId is null) return;
                // A value supplied by the caller replaces the form's own value when building the
                // parameters.
                var arguments = supplied is { } value ? form.Parameters(node, value) : form.Parameters(node);
                // Answers are captured now and acknowledged only after the host accepts the
                // action.
                var answers = form.Capture(node);
                var started = snapshot!;
                // A running poll may replace the snapshot, so the action waits for it and then
                // checks the node again against the newer state.
                if (polling && refreshDone is { } done) await done.Task.ConfigureAwait(true);
                if (disposed || suspended) return;
                var current = snapshot ?? throw new InvalidOperationException(UiStrings.Lb());
                var fresh = form.Nodes.SingleOrDefault(n => n.Id == id);
                var sameArguments = node.Arguments is { } expected
                    ? fresh?.Arguments is { } actual && JsonElement.DeepEquals(expected, actual)
                    : fresh?.Arguments is null;
                // The action is refused when the activation or view changed, the node changed its
                // action, instance, field, submit flag or arguments, or the snapshot no longer
                // lists a matching enabled action that is not busy.
                if (current.View is null || current.Context.ActivationId != started.Context.ActivationId || current.Context.ViewId != started.Context.ViewId || fresh is null || !fresh.Enabled || fresh.ActionId != node.ActionId || fresh.InstanceId != node.InstanceId || fresh.Field != node.Field || fresh.Submit != node.Submit || !sameArguments || !current.Actions.Actions.Any(action => action.ActionId == node.ActionId && action.InstanceId == node.InstanceId && action.Enabled && !action.Busy))
                    throw new InvalidOperationException(UiStrings.Lb());
                // Each invocation gets a fresh Guid and carries the current context, view and
                // action revisions, so the host can match it against the state the user saw.
                var invocation = new ManagementActionInvocation(Guid.NewGuid(), current.Context.ActivationId, current.Context.ViewId, current.Context.ContextRevision, current.View.Revision, current.Actions.Revision, node.ActionId, node.InstanceId, arguments);
                // Kept in pendingInvoke so ClosePageAsync can wait for it before closing the view.
                pendingInvoke = SendAsync(UiStrings.aeJ(), CreateRequest(invocation));
                await pendingInvoke.ConfigureAwait(true);
                form.Acknowledge(answers);
                operationError = false;
                LastError = null;
                status.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { ShowError(ex, true); }
            finally { pendingInvoke = null; busy = false; }
            // Reached after success or a caught error, but not after the early returns inside try,
            // so only actions that were attempted trigger a refresh.
            await PollAsync().ConfigureAwait(true);
        }

        bool TryGetLiveNode(string id, FrameworkElement control, [NotNullWhen(true)] out UiNode? node)
        {
            // An event counts only while the page is attached, visible and not patching, and only
            // when the sender is still the cached control for that id; events from replaced or
            // detached controls find no node.
            node = disposed || suspended || patching || !IsVisible || !controls.TryGetValue(id, out var owned) || !ReferenceEquals(owned.Control, control) ? null : form.Nodes.SingleOrDefault(n => n.Id == id);
            return node is not null;
        }

        void RunEdit(string id, FrameworkElement control, Action<UiNode> edit)
        {
            // Exceptions from edits are shown as action errors, so they stay visible across later
            // polls.
            try
            {
                if (TryGetLiveNode(id, control, out var node))
                    edit(node);
            }
            catch (Exception ex) { ShowError(ex, true); }
        }

        async Task RunEditAsync(string id, FrameworkElement control, Func<UiNode, Task> action)
        {
            try
            {
                if (!TryGetLiveNode(id, control, out var node)) return;
                await action(node).ConfigureAwait(true);
            }
            catch (Exception ex) { ShowError(ex, true); }
        }

        void Render(ViewDocument document)
        {
            // The form takes the new document first, so every Nodes and Node call below sees the
            // new tree; ToDictionary and the parents map throw if two nodes share an id.
            form.Update(document, snapshot?.View?.Revision ?? 0);
            patching = true;
            try
            {
                var nodes = form.Nodes.ToDictionary(node => node.Id);
                var parents = new Dictionary<string, string?>();
                var focused = Keyboard.FocusedElement as FrameworkElement;

                void record(UiNode node, string? parent)
                {
                    parents.Add(node.Id, parent);
                    foreach (var child in node.Children ?? []) record(child, node.Id);
                }
                record(document.Root, null);
                // Cached controls whose node vanished or whose signature changed must be rebuilt.
                var changed = controls.Where(c => !nodes.TryGetValue(c.Key, out var current) || c.Value.Signature != Signature(current)).Select(c => c.Key).ToHashSet();
                // List nodes whose item signatures differ from the one stored in the ListBox Tag,
                // meaning their item controls are rebuilt.
                var replaced = nodes.Values.Where(item => item.Type == UiStrings.Lg() && controls.TryGetValue(item.Id, out var existing) && !Equals(existing.Control.Tag, ListSignature(item))).Select(item => item.Id).ToHashSet();
                foreach (var entry in controls)
                {
                    var parent = parents.GetValueOrDefault(entry.Key);
                    // A control is detached when it is rebuilt, left the tree, is new to the
                    // parent map, moved to another parent, or sits under a parent that is rebuilt
                    // or a list whose items change; WPF refuses to add an element that still has a
                    // parent, so it must be free before BuildControl reinserts it.
                    if (changed.Contains(entry.Key) || !parents.ContainsKey(entry.Key) || !controlParents.TryGetValue(entry.Key, out var previousParent) || previousParent != parent || parent is not null && (changed.Contains(parent) || replaced.Contains(parent))) Detach(entry.Value.Control);
                }
                foreach (var id in changed)
                {
                    controls.Remove(id);
                    if (documentSurfaceInputs.Remove(id, out var input))
                        input.Dispose();
                }
                // Building from the root reuses every control still in the cache and creates the
                // ones removed above.
                body.Child = BuildControl(document.Root.Id);

                var alive = form.Nodes.Select(node => node.Id).ToHashSet();

                // Prunes cache entries and image presenters for nodes no longer in the form, then
                // stores the new parent map for the next render.
                foreach (var id in controls.Keys.Where(id => !alive.Contains(id)).ToArray()) controls.Remove(id);
                foreach (var id in documentSurfaceInputs.Keys.Where(id => !alive.Contains(id)).ToArray()) { documentSurfaceInputs[id].Dispose(); documentSurfaceInputs.Remove(id); }
                controlParents = parents;
                // Detaching a control can take focus away, so focus returns to the previously
                // focused element when it is still inside the body, visible and enabled.
                if (focused is not null && focused.IsVisible && focused.IsEnabled && Keyboard.FocusedElement != (IInputElement?)focused && body.IsAncestorOf(focused))
                    focused.Focus();
            }
            finally { patching = false; }
        }

        /// <summary>
        /// Type, variant, action id, submit and reset flags joined by a separator; any change there
        /// replaces the control, while labels and values are updated in place.
        /// </summary>
        static string Signature(UiNode node)
            => node.Type + UiStrings.jr() + node.Variant + UiStrings.jr() + node.ActionId + UiStrings.jr() + node.Submit + UiStrings.jr() + node.Reset;

        /// <summary>
        /// Each child id with its signature; the list's items are rebuilt only when this string
        /// changes.
        /// </summary>
        static string ListSignature(UiNode node)
            => string.Join(UiStrings.Lc(), (node.Children ?? []).Select(item => item.Id + UiStrings.Ke() + Signature(item)));

        /// <summary>
        /// Отсоединяет элемент по конкретному типу контейнера.
        /// </summary>
        static void Detach(FrameworkElement element)
        {
            // The logical parent is tried first and the visual parent covers elements placed
            // through templates; an element without either needs no detaching, and an unknown
            // container type throws with its type name.
            var parent = element.Parent ?? VisualTreeHelper.GetParent(element);
            switch (parent)
            {
                case null:
                    return;
                case Panel panel:
                    panel.Children.Remove(element);
                    break;
                case Decorator decorator when ReferenceEquals(decorator.Child, element):
                    decorator.Child = null;
                    break;
                case ContentPresenter presenter when ReferenceEquals(presenter.Content, element):
                    presenter.Content = null;
                    break;
                case ContentControl control when ReferenceEquals(control.Content, element):
                    control.Content = null;
                    break;
                default:
                    throw new InvalidOperationException(UiStrings.LD() + parent.GetType().Name);
            }
        }

        FrameworkElement BuildControl(string id)
        {
            // The previous flag is restored rather than cleared, so nested child builds keep
            // patching on until the outermost build ends, and calls from list items are also
            // marked as patching.
            var value = patching;
            patching = true;
            try { return BuildControlCore(id); }
            finally { patching = value; }
        }

        FrameworkElement BuildControlCore(string id)
        {
            var node = form.Node(id);
            var signature = Signature(node);
            if (!controls.TryGetValue(id, out var existing) || existing.Signature != signature)
            {
                // A new control gets the owner window's resources merged in and an automation id
                // made from a prefix and the node id.
                var control = CreateControl(node);
                controls[id] = (signature, control);
                var owner = Window.GetWindow(this);
                if (owner is not null)
                    control.Resources.MergedDictionaries.Add(owner.Resources);
                AutomationProperties.SetAutomationId(control, UiStrings.Ld() + id);
            }
            var element = controls[id].Control;
            // Reset nodes and nodes without an action are runnable; others need a matching enabled
            // action that is not busy in the snapshot.
            var canRun = node.Reset || node.ActionId is null || snapshot!.Actions.Actions.Any(action => action.ActionId == node.ActionId && action.InstanceId == node.InstanceId && action.Enabled && !action.Busy);
            element.IsEnabled = node.Enabled && canRun;
            switch (node.Type)
            {
                case var _ when node.Type == UiStrings.LE():
                    // The source is set from the node's frame only until a presenter for this id
                    // exists; after that StreamDocumentSurface updates the image.
                    if (!documentSurfaceInputs.ContainsKey(id)) ((Image)element).Source = SurfaceTextureReader.A(node.Frame);
                    ((Image)element).Stretch = Stretch.Uniform;
                    StreamDocumentSurface(id, (Image)element, node.Frame!);
                    break;
                case var _ when node.Type == UiStrings.Le():
                case var _ when node.Type == UiStrings.LF():
                case var _ when node.Type == UiStrings.Lf():
                    // CreateControl wraps the child panel in a card border or an expander for some
                    // variants, so the inner panel is found first.
                    var stack = element switch
                    {
                        Border border => (Panel)border.Child,
                        Expander section => (Panel)section.Content,
                        _ => (Panel)element,
                    };
                    if (element is Expander expander) { expander.Header = TextOf(node.Label); expander.IsExpanded = form.IsExpanded(node); }
                    var children = (node.Children ?? []).Select(item => BuildControl(item.Id)).ToArray();
                    // Children no longer listed are removed first, then each wanted child is moved
                    // to its index; the margin is set only for children that move, with 12 right
                    // margin in wrap panels and a bottom margin of 4 for one spacing value,
                    // otherwise 12.
                    for (var i = stack.Children.Count - 1; i >= 0; i--)
                        if (!children.Contains(stack.Children[i])) stack.Children.RemoveAt(i);
                    for (var i = 0; i < children.Length; i++)
                        if (i >= stack.Children.Count || !ReferenceEquals(stack.Children[i], children[i]))
                        { stack.Children.Remove(children[i]); stack.Children.Insert(i, children[i]); children[i].Margin = new(0, 0, node.Type == UiStrings.LF() ? 12 : 0, node.Spacing == UiStrings.Hz() ? 4 : 12); }
                    break;
                case var _ when node.Type == UiStrings.LG():
                    ((TextBlock)element).Text = TextOf(node.Content);
                    break;
                case var _ when node.Type == UiStrings.LH():
                    // For this variant the button content is a wrapping TextBlock created by
                    // CreateControl, so its text is changed instead of the content.
                    if (node.Variant == UiStrings.LJ()) ((TextBlock)((Wpf.Ui.Controls.Button)element).Content!).Text = TextOf(node.Label);
                    else ((Wpf.Ui.Controls.Button)element).Content = TextOf(node.Label);
                    AutomationProperties.SetName(element, TextOf(node.Label));
                    break;
                case var _ when node.Type == UiStrings.KW():
                    ((CheckBox)element).Content = TextOf(node.Label);
                    ((CheckBox)element).IsChecked = form.Value(node).GetBoolean();
                    break;
                case var _ when node.Type == UiStrings.LI():
                case var _ when node.Type == UiStrings.Lh():
                    var row = (StackPanel)element;
                    var input = (TextBox)row.Children[1];
                    ((TextBlock)row.Children[0]).Text = TextOf(node.Label);
                    input.AcceptsReturn = node.Multiline;
                    input.TextWrapping = node.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
                    input.MinLines = node.Multiline ? 4 : 1;
                    input.MaxLines = node.Multiline ? 10 : 1;
                    input.VerticalScrollBarVisibility = node.Multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
                    // Zero means no limit was given and becomes 16 × 1024 = 16384 characters.
                    input.MaxLength = node.MaxLength == 0 ? 16 * 1024 : node.MaxLength;
                    var data = form.Value(node);
                    // String values are shown as they are; any other value is read as a number and
                    // formatted in the current culture.
                    var text = data.ValueKind == JsonValueKind.String ? data.GetString()! : data.GetDouble().ToString(System.Globalization.CultureInfo.CurrentCulture);
                    // Text is written only when it differs, and the caret is kept but capped; for
                    // example a caret at 10 with new text of length 4 lands at 4.
                    if (input.Text != text) { var caret = input.CaretIndex; input.Text = text; input.CaretIndex = Math.Min(caret, text.Length); }
                    break;
                case var _ when node.Type == UiStrings.jZ():
                    var row2 = (StackPanel)element;
                    var select = (ComboBox)row2.Children[1];
                    ((TextBlock)row2.Children[0]).Text = TextOf(node.Label);
                    var options = JsonSerializer.Serialize(node.Choices, ExtensionJson.Options);
                    // The choices serialized to JSON are kept in Tag, so ItemsSource is replaced,
                    // and the selection reset, only when the choices change.
                    if (!Equals(select.Tag, options)) { select.ItemsSource = node.Choices; select.Tag = options; }
                    select.SelectedValue = form.Value(node).GetString();
                    break;
                case var _ when node.Type == UiStrings.Lg():
                    var list = (ListBox)element;
                    var itemsSignature = ListSignature(node);
                    if (!Equals(list.Tag, itemsSignature))
                    {
                        // Rebuilding ItemsSource clears the selection, so the selected value is
                        // saved and restored.
                        var selectedChild = list.SelectedValue;
                        list.ItemsSource = (node.Children ?? []).Select(n => new ListItem(n.Id, LabelOf(n), item => CreateListChild(id, n.Id, list, item))).ToArray();
                        list.Tag = itemsSignature;
                        list.SelectedValue = selectedChild;
                    }
                    // Item labels are refreshed on every render even when the items are kept.
                    foreach (var item in list.Items.OfType<ListItem>()) item.Label = LabelOf(form.Node(item.Id));
                    // Children whose controls were already built are refreshed here; the rest are
                    // built lazily when ControlHost reads ListItem.Control.
                    foreach (var child in node.Children ?? [])
                        if (controls.ContainsKey(child.Id)) BuildControl(child.Id);
                    list.Height = double.NaN;
                    // Sixty percent of the context height, clamped to 160–640; a height of 480
                    // gives 288 and 2000 gives 640.
                    list.MaxHeight = Math.Clamp((snapshot?.Context.Height ?? 480) * 0.6, 160d, 640d);
                    break;
                case var _ when node.Type == UiStrings.Li():
                    ((ProgressBar)element).Value = Math.Clamp((node.Number - node.Minimum) / Math.Max(.001, node.Maximum - node.Minimum), 0, 1);
                    break;
            }
            return element;
        }

        /// <summary>
        /// Literal text wins over the key, and a fixed fallback string is used when both are
        /// missing.
        /// </summary>
        static string TextOf(UiText? value) => value?.Text ?? value?.Key ?? UiStrings.Bx();

        static string LabelOf(UiNode node)
        {
            var text = TextOf(node.Label ?? node.Content);
            // Falls back from the node's own label or content to the first non-empty child label,
            // and finally to the node id.
            return text is { Length: > 0 } ? text : (node.Children ?? []).Select(child => TextOf(child.Label ?? child.Content)).FirstOrDefault(value => value.Length > 0) ?? node.Id;
        }

        /// <summary>
        /// Создаёт простой управляемый элемент без исполнения контента.
        /// </summary>
        FrameworkElement CreateControl(UiNode node)
        {
            var id = node.Id;
            switch (node.Type)
            {
                case var _ when node.Type == UiStrings.LE():
                    return new Image { HorizontalAlignment = HorizontalAlignment.Stretch, Stretch = Stretch.Uniform };
                case var _ when node.Type == UiStrings.Le():
                case var _ when node.Type == UiStrings.Lf():
                    if (node.Variant == UiStrings.Lj())
                        return ThemeHelper.CreateCard(new StackPanel(), new Thickness(12));
                    if (node.Variant == UiStrings.LK())
                    {
                        var section = new Expander
                        {
                            Content = new StackPanel { Margin = new(12) },
                            IsExpanded = form.IsExpanded(node),
                            HorizontalContentAlignment = HorizontalAlignment.Stretch
                        };
                        // Expanding or collapsing toggles the form's section state only when it
                        // differs, so the form and the expander stay in step without double
                        // toggles.
                        RoutedEventHandler sync = (_, _) => RunEdit(id, section, current =>
                        {
                            if (section.IsExpanded != form.IsExpanded(current))
                                form.ToggleSection(current);
                        });
                        section.Expanded += sync;
                        section.Collapsed += sync;
                        return section;
                    }
                    return new StackPanel();
                case var _ when node.Type == UiStrings.LF():
                    return new WrapPanel();
                case var _ when node.Type == UiStrings.LG():
                    var content = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeHelper.CreateFrozenBrush(node.Variant == UiStrings.Lk() ? UiStrings.LL() : UiStrings.FA()) };
                    content.FontSize = node.Variant switch { var value when value == UiStrings.Ll() => 17, var value when value == UiStrings.jT() => 26, var value when value == UiStrings.Lk() => 12.5, _ => 13.5 };
                    content.FontWeight = node.Variant == UiStrings.Ll() || node.Variant == UiStrings.jT() ? FontWeights.SemiBold : FontWeights.Normal;
                    return content;
                case var _ when node.Type == UiStrings.LH():
                    var button = ThemeHelper.CreateButton(TextOf(node.Label), node.Variant == UiStrings.LM());
                    button.HorizontalAlignment = HorizontalAlignment.Left;
                    button.Tag = null;
                    if (node.Variant == UiStrings.LJ())
                    {
                        button.HorizontalContentAlignment = HorizontalAlignment.Left;
                        button.HorizontalAlignment = HorizontalAlignment.Stretch;
                        var style = new Style(typeof(TextBlock));
                        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, ThemeHelper.CreateFrozenBrush(UiStrings.dG())));
                        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
                        disabled.Setters.Add(new Setter(TextBlock.ForegroundProperty, ThemeHelper.CreateFrozenBrush(UiStrings.EG())));
                        style.Triggers.Add(disabled);
                        button.Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = style };
                    }
                    // Clicks route through RunEditAsync, so a click on a replaced or detached
                    // button does nothing.
                    button.Click += async (_, _) => await RunEditAsync(id, button, _ => InvokeAsync(id)).ConfigureAwait(true);
                    return button;
                case var _ when node.Type == UiStrings.KW():
                    var toggle = new CheckBox();
                    toggle.Click += async (_, _) => await RunEditAsync(id, toggle, async current =>
                    {
                        // The form is updated before the action runs, so InvokeAsync builds its
                        // parameters from the new value.
                        form.Edit(id, ExtensionJson.Value(toggle.IsChecked.GetValueOrDefault()));
                        if (current.ActionId is not null) await InvokeAsync(id).ConfigureAwait(true);
                    }).ConfigureAwait(true);
                    return toggle;
                case var _ when node.Type == UiStrings.LI():
                case var _ when node.Type == UiStrings.Lh():
                    var row = new StackPanel();
                    row.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 6) });
                    var input = new TextBox { MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Stretch };
                    // Events are checked against row because row is the control cached for this
                    // node.
                    input.TextChanged += (_, _) => RunEdit(id, row, _ => form.Edit(id, ExtensionJson.Value(input.Text)));
                    input.KeyDown += async (_, e) => await RunEditAsync(id, row, async current =>
                    {
                        // Enter submits only when the node has an action; in a multiline box it
                        // needs Ctrl, so plain Enter still inserts a line.
                        if (e.Key != Key.Enter || current.Multiline && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || current.ActionId is null) return;
                        e.Handled = true;
                        await InvokeAsync(id).ConfigureAwait(true);
                    }).ConfigureAwait(true);
                    row.Children.Add(input);
                    return row;
                case var _ when node.Type == UiStrings.jZ():
                    var selectRow = new StackPanel();
                    selectRow.Children.Add(new TextBlock { Margin = new(0, 0, 0, 6) });
                    var combo = new ComboBox { DisplayMemberPath = UiStrings.Lm(), SelectedValuePath = UiStrings.LN(), MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Stretch };
                    combo.SelectionChanged += async (_, _) => await RunEditAsync(id, selectRow, async current =>
                    {
                        // A cleared selection yields no string and is ignored, so it never writes
                        // to the form.
                        if (combo.SelectedValue is not string selected) return;
                        form.Edit(id, ExtensionJson.Value(selected));
                        if (current.ActionId is not null) await InvokeAsync(id).ConfigureAwait(true);
                    }).ConfigureAwait(true);
                    selectRow.Children.Add(combo);
                    return selectRow;
                case var _ when node.Type == UiStrings.Lg():
                    var list = new ListBox { SelectedValuePath = UiStrings.LN() };
                    VirtualizingPanel.SetIsVirtualizing(list, true);
                    VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
                    ScrollViewer.SetCanContentScroll(list, true);
                    ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);

                    // Items are shown through ControlHost, which hosts each item's control, and
                    // recycling virtualization realizes only visible items.
                    var container = new FrameworkElementFactory(typeof(ControlHost));
                    list.ItemTemplate = new DataTemplate { VisualTree = container };
                    // Selection is written to the form only when the list has an action, and the
                    // action then runs.
                    list.SelectionChanged += async (_, _) => await RunEditAsync(id, list, async current => { if (list.SelectedValue is string child && current.ActionId is not null) { form.Edit(id, ExtensionJson.Value(child)); await InvokeAsync(id).ConfigureAwait(true); } }).ConfigureAwait(true);
                    return list;
                case var _ when node.Type == UiStrings.Li():
                    var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 5 };
                    return bar;
                default:
                    // Unknown node types throw with the type name, which reaches the status line
                    // through the caller's error handling.
                    throw new InvalidOperationException(UiStrings.Ln() + node.Type);
            }
        }

        FrameworkElement CreateListChild(string listId, string childId, ListBox list, ListItem item)
        {
            try
            {
                var parent = form.Nodes.SingleOrDefault(n => n.Id == listId);
                // The item is stale when the page is detached, the item left the list, the list
                // control was replaced, or the child no longer belongs to the list node; an empty
                // Border is returned instead of building.
                if (disposed || suspended || !((CollectionView)list.Items).Contains(item) || !controls.TryGetValue(listId, out var owned) || !ReferenceEquals(owned.Control, list) || parent is null || !(parent.Children ?? []).Any(c => c.Id == childId)) return new Border();
                return BuildControl(childId);
            }
            catch (Exception ex) { ShowError(ex, false); return ThemeHelper.CreateTextBlock(ex.Message, 13, true); }
        }

        async void Suspend()
        {
            // Runs once per attachment; the generation bump makes running polls discard their
            // results.
            if (suspended || disposed) return;
            suspended = true;
            attachmentGeneration++;
            instancePoll?.Stop();
            body.IsEnabled = false;
            ReleaseSurfaces();
            // The snapshot is cleared before closing, so the next resume starts over with the
            // first-view operation.
            var closing = snapshot;
            snapshot = null;
            if (closing is not null)
                await ClosePageAsync(closing).ConfigureAwait(true);
        }

        public async void Dispose()
        {
            // Runs only once; it also closes the view, but unlike Suspend it resets the whole form
            // for one close policy.
            if (disposed) return;
            disposed = true;
            suspended = true;
            attachmentGeneration++;
            instancePoll?.Stop();
            ReleaseSurfaces();
            if (form.ClosePolicy == UiStrings.wL())
                form.Reset(null);
            var closing = snapshot;
            snapshot = null;
            if (closing is not null)
                await ClosePageAsync(closing).ConfigureAwait(true);
        }

        async Task ClosePageAsync(ManagementPageSnapshot closing)
        {
            try
            {
                // The action's own failure was already handled in InvokeAsync, so it is swallowed
                // here and only ordering matters.
                if (pendingInvoke is { } pending)
                    try { await pending.ConfigureAwait(true); } catch { }
                // The close request uses the page's view id with fixed 640 by 480 values; its
                // failures are only logged.
                await SendAsync(UiStrings.kp(), new ViewRequest(extension, UiStrings.Bx(), closing.Context.ViewId, 640, 480, UiStrings.fR(), 1, null)).ConfigureAwait(true);
            }
            catch (Exception ex) { log?.Invoke(ex.ToString()); }
        }

        async Task AttachSurfaceAsync(ManagementViewContext context)
        {
            // An empty activation id means there is nothing to attach.
            if (context.ActivationId == Guid.Empty) return;
            var stamp = (context.ViewId, context.ActivationId, context.ContextRevision);
            // The same view, activation and context revision with a live presenter need no new
            // lease; a new stamp releases all surfaces first, and a matching stamp without a
            // presenter asks for a lease again.
            if (surfacePresentationContext == stamp && surfacePresentation is not null) return;
            if (surfacePresentationContext != stamp)
            {
                ReleaseSurfaces();
                surfacePresentationContext = stamp;
            }
            var result = await request(UiStrings.Cb(), JsonSerializer.Serialize(new HostSurfaceRequest(extension, context.ViewId, context.ActivationId, context.ContextRevision, null, 0), ExtensionJson.Options)).ConfigureAwait(true);
            // Failures throw into PollAsync, which shows them and may drop the snapshot.
            if (!result.Ok) throw new InvalidOperationException(result.Error);
            var lease = JsonSerializer.Deserialize<SurfaceStreamLease>(result.Data, ExtensionJson.Options);
            // The page may have been detached during the request, and then no presenter is
            // created.
            if (lease is null || disposed || suspended) return;
            surfacePresentation = new SurfacePresenter(extension, context, lease, request, image =>
            {
                // Frames from a presenter whose stamp is outdated are ignored; a current frame
                // replaces the body content and marks the page rendered.
                if (!disposed && !suspended && surfacePresentationContext == stamp)
                {
                    body.Child = image;
                    body.IsEnabled = true;
                    hasRendered = true;
                }
            }, ex =>
            {
                if (!disposed && !suspended) log?.Invoke(ex.ToString());
            }, null);
        }

        void ReleaseSurfaces()
        {
            surfacePresentation?.Dispose();
            surfacePresentation = null;
            surfacePresentationContext = null;
            // Image node controls are removed from the cache and detached together with their
            // presenters, so the next render builds them again.
            foreach (var (id, input) in documentSurfaceInputs)
            {
                input.Dispose();
                if (controls.Remove(id, out var owned)) Detach(owned.Control);
            }
            documentSurfaceInputs.Clear();
        }

        async void StreamDocumentSurface(string id, Image image, SurfaceFrame frame)
        {
            try
            {
                var current = snapshot;
                // The request is tied to the snapshot seen now; a later snapshot makes the answer
                // stale.
                if (current?.View is not { } view) return;
                var target = new ExtensionViewTarget(extension, current.Context.ViewId, current.Context.ActivationId, current.Context.ContextRevision, view.Revision);
                var result = await request(UiStrings.Cc(), JsonSerializer.Serialize(new HostSurfaceRequest(extension, target.View, target.Activation, target.Context, null, target.Frame), ExtensionJson.Options)).ConfigureAwait(true);
                // The frame is shown only when the host answers true and the page is still
                // attached with the same view revision and context revision.
                if (!result.Ok || !JsonSerializer.Deserialize<bool>(result.Data, ExtensionJson.Options) || disposed || suspended || snapshot?.View?.Revision != target.Frame || snapshot!.Context.ContextRevision != target.Context) return;
                if (!documentSurfaceInputs.TryGetValue(id, out var input))
                    documentSurfaceInputs[id] = input = new SurfacePresenter(extension, current.Context, null, request, _ => { }, ex => log?.Invoke(ex.ToString()), image);
                input.ShowFrame(frame, target);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException)
            {
                if (!disposed && !suspended) log?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// Root of each list item's template; it hosts the item's node control as its only child.
        /// </summary>
        sealed class ControlHost : Decorator
        {
            public ControlHost()
            {
                Loaded += (_, _) => Attach();
                DataContextChanged += (_, _) =>
                {
                    // With recycling virtualization a container may get new data while loaded, so
                    // the new control is attached at once; an unloaded container just drops its
                    // child.
                    if (IsLoaded)
                    {
                        Attach();
                        return;
                    }
                    Child = null;
                };
                Unloaded += (_, _) => Child = null;
            }

            void Attach()
            {
                // Control calls the item's factory on every read, which goes through
                // CreateListChild and yields the cached node control or a placeholder.
                var control = (DataContext as ListItem)?.Control;
                if (ReferenceEquals(Child, control))
                    return;
                // A control can still sit in another container after recycling, and WPF allows
                // only one parent, so it is detached first.
                if (control is not null)
                    Detach(control);
                Child = control;
            }
        }

        /// <summary>
        /// One list entry: a node id, a label that renders update in place, and a factory that
        /// builds its control on demand; ToString returns the label.
        /// </summary>
        sealed class ListItem(string id, string label, Func<ListItem, FrameworkElement> create)
        {
            public string Id { get; } = id;

            public string Label { get; set; } = label;

            public FrameworkElement Control => create(this);

            public override string ToString() => Label;
        }
    }
}
