/*
 * Shows a list of widget rows built from a working draft of the stored widget configuration, and
 * expands one row at a time by moving a single shared editor host into that row's body slot. The
 * constructor loads the configuration, keeps the saved copy in config and an editable JSON clone
 * in draft, and HasChanges compares the two serialized forms. Selecting, expanding and collapsing
 * work together. RequestExpand and SelectIndex change the list selection, ExpandSelectedItem
 * attaches the editor, and CollapseItem swaps the live editor for a snapshot. While the expanded
 * row's top edge is scrolled out of view, a sticky header copies that row's title and subtitle.
 * The busy, confirming and disposed states gate input and the enabled state of the header buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Host;
using Launcher;
using Localization;
using MitaFen.Core;
using MitaFen.Extensions;

namespace App;

internal sealed partial class ExtensionManagerPanel : UserControl, IDisposable
{
    /// <summary>
    /// The rows are ListBoxItem containers themselves, so each one's Tag (a Guid or a
    /// DefinitionTag) is what FindItemByIndex, EnsureRow and UpdateButtonStates use to tell which
    /// entry a row stands for.
    /// </summary>
    private readonly ObservableCollection<ListBoxItem> itemsSource = new();
    /// <summary>
    /// Holds the single row currently expanded, or null when none is. CollapseItem clears it and
    /// UpdateStickyHeader reads it.
    /// </summary>
    private ListBoxItem? expandedItem;
    /// <summary>
    /// Built once and reused. The stickyHeader, stickyTitle and stickySubtitle properties below are
    /// views onto its parts.
    /// </summary>
    private readonly ExpanderCard stickyCatalogRow = ThemeHelper.CreateStatusIndicator(
        ThemeHelper.CreateTextBlock(UiStrings.Bx(), 13, false),
        ThemeHelper.CreateTextBlock(UiStrings.Bx(), 12, true),
        new Border
        {
            Visibility = Visibility.Collapsed
        },
        SystemParameters.VerticalScrollBarWidth,
        false);
    /// <summary>
    /// Holds the one editor instance. A WPF element can have only one parent, so ExpandSelectedItem
    /// detaches it from its previous row before placing it in a new one.
    /// </summary>
    private readonly Border inlineEditorHost = new();
    /// <summary>
    /// Cached so SetStickyHeaderShown can skip repeated visibility changes and restarting the slide
    /// animation.
    /// </summary>
    private bool stickyHeaderShown;
    private readonly IWidgetConfigurationStore store;
    /// <summary>
    /// config is the last saved state and draft is the copy being edited. HasChanges compares the
    /// two.
    /// </summary>
    private WidgetConfiguration config;
    private WidgetConfiguration draft;
    private bool refreshing, busy, disposed;
    private readonly Action<string>? extensionLog;
    Window? ownerWindow;
    /// <summary>
    /// While this is set, CanHibernate is false. Dispose completes it with false so that any
    /// awaiting code resumes.
    /// </summary>
    TaskCompletionSource<bool>? ownerExit;
    int editingIndex;
    readonly ListBox list = new();
    readonly Button duplicateWidget;
    private readonly StackPanel editor = new();
    private readonly StackPanel editorActions = new();
    private readonly TextBlock status = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 13, true);
    private readonly TextBlock dirtyLabel = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 13, true);
    private readonly StackPanel confirmation = new();
    private readonly Button saveButton = ThemeHelper.CreateButton(UiStrings.iC(), true);
    /// <summary>
    /// The 800 ms interval is handled by OnAutoSaveTick.
    /// </summary>
    private readonly DispatcherTimer autoSaveTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(800)
    };
    private readonly Grid managerContent = new();
    WidgetButton? recording;
    private Button? recordButton;
    private TextBox? recordInput;
    /// <summary>
    /// Fires ShowIdleStatus after 10 seconds.
    /// </summary>
    private readonly DispatcherTimer recordTimeout = new()
    {
        Interval = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// recordingHeld is a set, so a key counts once however often it repeats. recorded is a list
    /// and keeps both order and repeats.
    /// </summary>
    private readonly HashSet<Key> recordingHeld = [];
    private readonly List<Key> recorded = [];
    /// <summary>
    /// StaysOpen false lets the popup close when the user clicks outside it. UpdateButtonStates
    /// switches this to true while busy, so the popup stays up during an operation. Confirming is
    /// simply whether this popup is open.
    /// </summary>
    private readonly Popup confirmationPopup = new()
    {
        AllowsTransparency = true,
        StaysOpen = false,
        Placement = PlacementMode.Bottom,
        VerticalOffset = 8
    };
    private readonly WrapPanel confirmationActions = new()
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 16, 0, 0)
    };
    private readonly TextBlock confirmationError = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 12, true);
    private Func<Task>? confirmationCancelled;
    private IInputElement? confirmationReturnFocus;
    private readonly Func<string, string, Task<OperationResult>>? extensionRequest;
    private ListBoxItem[] extensionRows = [];
    private ExtensionManagementSnapshot? extensionContents;
    private long observedExtensions = -1;
    private bool readingExtensions;
    private Window? creationDialog;
    private Action<ExtensionListItem[]>? updateCreationOptions;
    private bool readingCreationOptions;
    private long observedCreationOptions = -1;
    /// <summary>
    /// Form state is keyed by the pair of instance Id and field name, so one instance can hold
    /// several forms.
    /// </summary>
    private readonly Dictionary<(Guid Id, string Field), ExtensionFormState> instanceForms = new();

    private Wpf.Ui.Controls.Button stickyHeader => stickyCatalogRow.Header;
    private Border stickyHeaderSurface => stickyCatalogRow;
    private TextBlock stickyTitle => stickyCatalogRow.Title;
    private TextBlock stickySubtitle => stickyCatalogRow.Summary;

    /// <summary>
    /// Sets up the list's virtualization, scroll and size hooks, builds the sticky header, and lays
    /// out the shared editor inside inlineEditorHost.
    /// </summary>
    private void InitializeList()
    {
        list.ItemsSource = itemsSource;
        list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        list.ItemContainerStyle = ThemeHelper.CreateListBoxItemStyle(TryFindResource(typeof(ListBoxItem)) as Style, true);
        list.Loaded += OnListTemplateApplied;
        // Pixel scrolling lets a tall expanded row scroll smoothly instead of jumping one whole
        // item at a time.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
        // ScrollChanged is a routed event raised by the ScrollViewer inside the list's template,
        // so it is caught here with AddHandler rather than through a list event.
        list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnListScrolled));
        list.SizeChanged += OnPanelSizeChanged;
        IsVisibleChanged += OnPanelVisibilityChanged;
        InitializeStickyHeader();
        var editorLayout = new DockPanel();
        editorActions.Margin = new Thickness(0, 14, 0, 0);
        // editorActions is docked to the bottom and added before editor, so editor, as the last
        // child, fills the remaining space.
        DockPanel.SetDock(editorActions, Dock.Bottom);
        editorLayout.Children.Add(editorActions);
        editorLayout.Children.Add(editor);
        inlineEditorHost.Padding = new Thickness(0);
        inlineEditorHost.VerticalAlignment = VerticalAlignment.Top;
        inlineEditorHost.Child = editorLayout;
        inlineEditorHost.SizeChanged += OnExpandedItemSizeChanged;
    }

    private void InitializeStickyHeader()
    {
        stickyHeaderSurface.Margin = new Thickness(0);
        stickyHeaderSurface.VerticalAlignment = VerticalAlignment.Top;
        stickyHeaderSurface.Visibility = Visibility.Collapsed;
        ((RotateTransform)stickyCatalogRow.Chevron.RenderTransform).Angle = 180;
        stickyHeader.Cursor = Cursors.Hand;
        stickyHeader.Visibility = Visibility.Collapsed;
        // Clicking the sticky header runs OnRefreshRequested.
        stickyHeader.Click += OnRefreshRequested;
    }

    private void FocusExpandedHeader()
    {
        if (expandedItem is not null)
        {
            // Kept in a local because CollapseItem sets expandedItem to null.
            var item = expandedItem;
            CollapseItem(item);
            item.BringIntoView();
            if (item.Content is WidgetItemContent content)
            {
                content.Header.Focus();
            }
        }
    }

    private void UpdateStickyHeader()
    {
        // The header is hidden when no row is expanded, the row is not visible, or its container
        // is no longer inside the list.
        if (expandedItem is null || !expandedItem.IsVisible || !list.IsAncestorOf(expandedItem))
        {
            SetStickyHeaderShown(false);
            return;
        }
        // This is the row's top edge relative to the list; a negative value means it has scrolled
        // above the top.
        var top = expandedItem.TransformToAncestor(list).Transform(new Point(0, 0)).Y;
        // Uses 44 as a fallback height until the header has been measured.
        var headerHeight = stickyHeader.ActualHeight > 0 ? stickyHeader.ActualHeight : 44;
        // For example, with top at -100 and a row height of 300, the 200 pixels still showing
        // exceed 44, so the header shows. With top at -280 only 20 remain, so it hides.
        var show = top < 0 && top + expandedItem.ActualHeight > headerHeight;
        if (show)
        {
            SyncStickyHeader();
        }
        SetStickyHeaderShown(show);
    }

    private void SetStickyHeaderShown(bool shown)
    {
        // Returns early when nothing changes, so repeated scroll events do not restart the
        // animation.
        if (stickyHeaderShown == shown) return;

        stickyHeaderShown = shown;
        stickyHeaderSurface.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        stickyHeader.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (shown)
        {
            ThemeHelper.SlideInVertical(stickyHeader, 0, 120);
            return;
        }
        ThemeHelper.ClearAnimations(stickyHeader);
    }

    /// <summary>
    /// Copies text, brushes, tooltip and automation name from the expanded row so the sticky header
    /// looks like it.
    /// </summary>
    private void SyncStickyHeader()
    {
        if (expandedItem?.Content is WidgetItemContent content)
        {
            stickyTitle.Text = content.TitleText.Text;
            stickyTitle.Foreground = content.TitleText.Foreground;
            stickySubtitle.Text = content.SubtitleText.Text;
            stickySubtitle.Foreground = content.SubtitleText.Foreground;
            stickyHeader.ToolTip = content.Header.ToolTip;
            AutomationProperties.SetName(stickyHeader, content.TitleText.Text);
        }
    }

    private void RequestExpand(ListBoxItem item)
    {
        // Ignored while disposed, busy or confirming, or when the item is no longer in
        // itemsSource.
        if (disposed || busy || Confirming || !itemsSource.Contains(item)) return;

        // Clicking the expanded row again collapses it.
        if (expandedItem == item)
        {
            CollapseItem(item);
            item.BringIntoView();
            return;
        }
        // When the item is not yet selected, this call only selects it and returns without
        // expanding.
        if (list.SelectedItem != item)
        {
            list.SelectedItem = item;
            return;
        }
        // A non-DefinitionTag row with an editor already built only needs expanding. In every
        // other case UpdateEditor rebuilds the editor.
        if (item.Tag is not DefinitionTag && editor.Children.Count > 0)
        {
            ExpandSelectedItem();
            return;
        }
        UpdateEditor();
    }

    private void CollapseItem(ListBoxItem? item)
    {
        if (item is null) return;

        // Any key recording in progress is stopped before the editor leaves the row.
        ResetRecording();
        if (item.Content is WidgetItemContent content)
        {
            if (content.BodySlot.Child == inlineEditorHost)
            {
                // The snapshot is taken while the host is still in the tree, then it replaces the
                // host in the body slot. This frees the shared host to move to another row.
                var snapshot = content.CaptureSnapshot(list);
                content.BodySlot.Child = null;
                ThemeHelper.ClearAnimations(editor);
                content.BodySlot.Child = snapshot;
            }
            content.SetExpanded(false);
        }
        // For DefinitionTag rows the editor contents are discarded rather than kept for the next
        // expansion.
        if (item.Tag is DefinitionTag)
        {
            DisposeSections();
            editor.Tag = null;
            editor.Children.Clear();
            editorActions.Children.Clear();
        }
        if (expandedItem == item)
        {
            expandedItem = null;
        }
        UpdateStickyHeader();
    }

    private void ExpandSelectedItem()
    {
        var context = new ExpandContext
        {
            owner = this,
            target = list.SelectedItem as ListBoxItem
        };
        if (context.target is null) return;

        // Scrolls only when the expanded row changes, not when the same row is re-expanded.
        var scroll = expandedItem != context.target;
        context.row = EnsureRow(context.target);
        if (context.row.BodySlot.Child != inlineEditorHost)
        {
            if (inlineEditorHost.Parent is Border previousSlot)
            {
                previousSlot.Child = null;
            }
            context.row.BodySlot.Child = inlineEditorHost;
        }
        context.row.SetExpanded(true);
        expandedItem = context.target;
        if (scroll)
        {
            // A virtualized container that is not loaded is first scrolled into view so it gets
            // realized. The final scroll is deferred to Loaded priority, so it runs after layout.
            if (!context.target.IsLoaded)
            {
                list.ScrollIntoView(context.target);
            }
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(context.ScrollIntoView));
        }
        UpdateStickyHeader();
    }

    /// <summary>
    /// Returns the existing row content if there is one. Otherwise it builds the content, adds a
    /// delete button where one applies, and hooks up key handling once.
    /// </summary>
    private WidgetItemContent EnsureRow(ListBoxItem item)
    {
        var keyHandler = new ItemKeyHandler
        {
            owner = this,
            item = item
        };
        if (item.Content is WidgetItemContent existing)
        {
            return existing;
        }
        var content = new WidgetItemContent(keyHandler.ActivateItem);
        item.Content = content;
        // Delete buttons are added only for DefinitionTag rows and rows tagged with a non-empty
        // Guid, so the row tagged Guid.Empty gets none.
        if (item.Tag is DefinitionTag || (item.Tag is Guid id && id != Guid.Empty))
        {
            var deleteContext = new DeleteButtonContext
            {
                owner = keyHandler,
                delete = ThemeHelper.CreateButton(UiStrings.Hi(), false)
            };
            deleteContext.delete.Content = ThemeHelper.CreateIconText(UiStrings.ia(), 16, UiStrings.dG());
            deleteContext.delete.Width = 32;
            deleteContext.delete.Height = 32;
            deleteContext.delete.MinHeight = 30;
            deleteContext.delete.Padding = new Thickness(6);
            // The automation id ends with the definition or instance id, which keeps it unique per
            // row.
            var automationKey = item.Tag is DefinitionTag tag ? tag.Id.ToString() : ((Guid)item.Tag).ToString();
            AutomationProperties.SetAutomationId(deleteContext.delete, UiStrings.hX() + automationKey);
            deleteContext.delete.Click += deleteContext.OnDeleteClick;
            content.DeleteButton = deleteContext.delete;
            content.Actions.Children.Add(deleteContext.delete);
            UpdateDeleteButton(content);
        }
        item.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        item.KeyDown += keyHandler.OnKeyDown;
        return content;
    }

    private void ApplyRowContent(ListBoxItem item, string title, string subtitle, string? tooltip = null, string? errorReason = null)
    {
        var content = EnsureRow(item);
        content.DisplayTitle = title;
        content.TitleText.Text = title;
        content.SubtitleText.Text = subtitle;
        // Any non-empty errorReason colours both lines with the Hj brush; otherwise the title uses
        // dE and the subtitle uses dF.
        if (!string.IsNullOrEmpty(errorReason))
        {
            content.TitleText.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.Hj());
            content.SubtitleText.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.Hj());
        }
        else
        {
            content.TitleText.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.dE());
            content.SubtitleText.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.dF());
        }
        // Unless a tooltip is passed, the tooltip is the title, plus iB and the subtitle when the
        // subtitle is not blank.
        var toolTip = tooltip ?? title + (string.IsNullOrWhiteSpace(subtitle) ? UiStrings.Bx() : UiStrings.iB() + subtitle);
        item.ToolTip = toolTip;
        content.Header.ToolTip = toolTip;
        AutomationProperties.SetName(item, title);
        AutomationProperties.SetName(content.Header, title);
        UpdateDeleteButton(content);
        // Keeps the sticky header in step when the expanded row is renamed.
        if (expandedItem == item)
        {
            SyncStickyHeader();
        }
    }

    /// <summary>
    /// Translates the label on every call, so RefreshLocalizedLabels can refresh it after a
    /// language change.
    /// </summary>
    private static void UpdateDeleteButton(WidgetItemContent content)
    {
        var button = content.DeleteButton;
        if (button is null) return;

        var name = Localizer.Translate(UiStrings.Hi());
        button.ToolTip = name;
        AutomationProperties.SetName(button, name + UiStrings.ib() + content.DisplayTitle);
    }

    /// <summary>
    /// Index 0 maps to the row tagged Guid.Empty, and index n maps to draft.Definitions[n-1]. For
    /// example, index 3 looks up the third definition's Id among the row tags. Indices out of range
    /// return null.
    /// </summary>
    private ListBoxItem? FindItemByIndex(int index)
    {
        if (index < 0) return null;

        if (index == 0)
        {
            return itemsSource.FirstOrDefault(DelegateCache.Instance.IsEmptyGuidTag);
        }
        var definitionIndex = index - 1;
        if (definitionIndex >= 0 && definitionIndex < draft.Definitions.Count)
        {
            var matcher = new DefinitionIdMatcher2
            {
                Id9 = draft.Definitions[definitionIndex].Id
            };
            return itemsSource.FirstOrDefault(matcher.MatchesTag);
        }
        return null;
    }

    internal void SelectIndex(int index)
    {
        // A negative index clears the selection and collapses the expanded row.
        if (index < 0)
        {
            list.SelectedItem = null;
            CollapseItem(expandedItem);
            return;
        }
        var item = FindItemByIndex(index);
        if (item is not null)
        {
            list.SelectedItem = item;
            list.ScrollIntoView(item);
            return;
        }
        // When no row matches, it falls back to the first row, if there is any.
        if (itemsSource.Count > 0)
        {
            list.SelectedItem = itemsSource[0];
            list.ScrollIntoView(itemsSource[0]);
        }
    }

    internal event Action? RevealRequested;
    internal event Action<WidgetConfiguration>? Saved;
    internal StackPanel HeaderActions { get; } = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right
    };

    /// <summary>
    /// Makes a deep copy through a JSON round trip, so only members that the serializer writes and
    /// reads survive.
    /// </summary>
    private static T CloneViaJson<T>(T value)
    {
        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    }

    /// <summary>
    /// Serializes both configurations on every read, so its cost grows with configuration size.
    /// </summary>
    private bool HasChanges => JsonSerializer.Serialize(config) != JsonSerializer.Serialize(draft);

    private bool Confirming => confirmationPopup.IsOpen;

    /// <summary>
    /// The panel may hibernate only when it is idle: not busy, no unsaved draft, no open
    /// confirmation, no pending exit, and the extension editors allow it.
    /// </summary>
    internal bool CanHibernate => !busy && !HasChanges && !Confirming && ownerExit is null && CanHibernateExtensionEditors;

    public ExtensionManagerPanel(IWidgetConfigurationStore store, Func<string, string, Task<OperationResult>>? extensionRequest = null, Action<string>? extensionLog = null)
    {
        this.store = store;
        this.extensionRequest = extensionRequest;
        this.extensionLog = extensionLog;
        config = this.store.Load();
        draft = CloneViaJson(config);
        // GetNotePages is called on every definition whose Kind is eq. config is then re-cloned
        // from draft, so any changes this makes do not count as unsaved changes.
        foreach (var definition in draft.Definitions.Where(definition => definition.Kind == UiStrings.eq()))
        {
            definition.GetNotePages();
        }
        config = CloneViaJson(draft);
        var layout = new DockPanel();
        var root = new Grid();
        root.Children.Add(layout);
        // The popup sits in the root grid beside the layout so it belongs to the panel's tree.
        root.Children.Add(confirmationPopup);
        Content = root;
        WireConfirmationPopup();

        status.Margin = new Thickness(0, 8, 0, 0);
        DockPanel.SetDock(status, Dock.Bottom);
        layout.Children.Add(status);
        layout.Children.Add(managerContent);

        AddHeaderButton(UiStrings.ic(), UiStrings.iD(), UiStrings.id(), ShowCreationDialogAsync);
        duplicateWidget = AddHeaderButton(UiStrings.HI(), UiStrings.iE(), UiStrings.hq(), DuplicateSelectedAsync);
        list.BorderThickness = new Thickness(0);
        list.Padding = new Thickness(0);
        list.Background = Brushes.Transparent;
        list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Runs after the list's appearance is set. It also calls InitializeStickyHeader.
        InitializeList();
        managerContent.Children.Add(ThemeHelper.CreateClippedGroup(list));

        list.SelectionChanged += OnSelectionChanged;
        autoSaveTimer.Tick += OnAutoSaveTick;
        recordTimeout.Tick += ShowIdleStatus;
        PreviewKeyDown += OnRecordKeyDown;
        PreviewKeyUp += OnRecordKeyUp;
        Loaded += OnLoadedAttachWindow;
        Loaded += OnFlushRequestedAsync;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
        // The first build passes -1.
        RebuildList(-1, null);
    }

    /// <summary>
    /// Losing window activation stops key recording and closes any confirmation.
    /// </summary>
    void OnWindowDeactivated(object? sender, EventArgs evt)
    {
        ResetRecording();
        CloseConfirmation();
    }

    /// <summary>
    /// Removes the four handlers attached to the owner window. Calling it with no owner window only
    /// clears the field.
    /// </summary>
    void DetachOwnerWindow()
    {
        if (ownerWindow is not null)
        {
            ownerWindow.Deactivated -= OnWindowDeactivated;
            ownerWindow.LocationChanged -= OnConfirmationPopupClosed;
            ownerWindow.SizeChanged -= OnExpandedItemSizeChanged;
            ownerWindow.PreviewKeyDown -= OnConfirmationKeyDown;
        }
        ownerWindow = null;
    }

    public void Dispose()
    {
        // Repeated calls do nothing once disposed is set.
        if (disposed) return;
        disposed = true;
        HeaderActions.IsEnabled = false;
        autoSaveTimer.Stop();
        ResetRecording();
        CloseConfirmation();
        DetachOwnerWindow();
        DisposeSections();
        // TrySetResult does not throw if the task already completed, so Dispose is safe after the
        // exit finished.
        ownerExit?.TrySetResult(false);
    }

    internal void RefreshLocalizedLabels()
    {
        // Only header buttons tagged with a SourceRecord get their translated tooltip and
        // automation name refreshed.
        foreach (var button in HeaderActions.Children.OfType<Button>())
        {
            if (button.Tag is SourceRecord source)
            {
                var name = Localizer.Translate(source.Source);
                button.ToolTip = name;
                AutomationProperties.SetName(button, name);
            }
        }
        foreach (var item in itemsSource)
        {
            if (item.Content is WidgetItemContent content)
            {
                UpdateDeleteButton(content);
            }
        }
    }

    private void UpdateButtonStates()
    {
        var matcher = new DefinitionIdMatcher();
        // The header and list are disabled while busy, while confirming, or after disposal.
        HeaderActions.IsEnabled = managerContent.IsEnabled = !busy && !Confirming && !disposed;
        saveButton.IsEnabled = !busy && !Confirming && !disposed && HasChanges;
        confirmation.IsEnabled = !busy;
        confirmationPopup.StaysOpen = busy;
        var tag = (list.SelectedItem as ListBoxItem)?.Tag;
        var pending = tag as DefinitionTag;
        var hasDefinition = false;
        if (tag is Guid id)
        {
            matcher.Id8 = id;
            hasDefinition = id != Guid.Empty && draft.Definitions.Any(matcher.MatchesDefinition);
        }
        // For a saved row, duplication needs an existing definition and fewer than 64 definitions:
        // 63 allows it, 64 does not. A pending DefinitionTag row needs IsExtensionCreatable to be
        // true.
        duplicateWidget.IsEnabled = !busy && !Confirming &&
            ((hasDefinition && draft.Definitions.Count < 64) || (pending is not null && IsExtensionCreatable(pending.Id)));
    }

    internal void OnSelectionIndexChanged(int index)
    {
        // Selection changes from outside are ignored while a confirmation is open.
        if (Confirming) return;

        SelectIndex(index);
        // The editor is rebuilt only when the selection moved to a row that is not already
        // expanded and no operation is running.
        if (index >= 0 && list.SelectedItem is ListBoxItem selected && expandedItem != selected && !busy)
        {
            UpdateEditor();
        }
    }

    private Button CreateHeaderButton(string label, Action action)
    {
        // Wraps a synchronous Action so it can share the async click path in CreateButton.
        var runner = new ActionRunner
        {
            action = action
        };
        return CreateButton(label, runner.Run, false);
    }

    private Button CreateButton(string label, Func<Task> action, bool primary = false)
    {
        // The handler keeps a reference to the panel and to the action to run on each click.
        var handler = new AsyncActionHandler
        {
            Owner = this,
            action = action
        };
        var button = ThemeHelper.CreateButton(label, primary);
        button.Click += handler.OnClick;
        return button;
    }
}
