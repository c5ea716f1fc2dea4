/*
 * Handles the extension manager panel's UI events. List scrolling, size and visibility changes
 * keep the sticky header in step, and the auto-save timer saves pending changes. The panel
 * refreshes the extension list on request, hooks owner-window events when loaded and drops them,
 * with recording and confirmation state, when unloaded or hidden. ShowEditor swaps in a fresh
 * settings panel that fills itself once loaded, disposing the previous pages first.
 * WidgetItemContent is an expandable list row whose body height and chevron animate, with a
 * revision counter so only the newest animation's completion settles the row. SaveRecorder is an
 * in-memory store that fails by default and otherwise keeps a JSON copy of the last saved
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using App.Host;
using Launcher;
using Localization;
using MitaFen.Core;
using MitaFen.Extensions;

namespace App;

internal sealed partial class ExtensionManagerPanel : UserControl, IDisposable
{
    /// <summary>
    /// True only when every item gathered from the editor's stack panels passes IsNotBusy and no
    /// dirty form belongs to an instance still present in the extension contents. All() is true for
    /// an empty editor, so an empty editor can hibernate unless a dirty form blocks it.
    /// </summary>
    private bool CanHibernateExtensionEditors => editor.Children.OfType<StackPanel>()
        .SelectMany(DelegateCache.Instance.GetPanelItems)
        .All(DelegateCache.Instance.IsNotBusy) && !instanceForms.Any(HasDirtyInstanceInUse);

    private void DisposeSections()
    {
        // Only StackPanel children of the editor are scanned. ShowEditor runs this before clearing
        // the children, so the pages are disposed while still reachable.
        foreach (ManagementPage page in editor.Children.OfType<StackPanel>().SelectMany(DelegateCache.Instance.GetStackPanelItems))
        {
            page.Dispose();
        }
    }

    private void ShowEditor(DefinitionTag content)
    {
        EditorLoadContext context = new() { content = content, owner = this };
        // Skips the rebuild when the editor already shows this definition's id and a settings
        // panel still matches, so reselecting the same row keeps the current panel and its edits.
        if (editor.Tag is Guid shownId && shownId == context.content.Id && editor.Children.OfType<StackPanel>().Any(context.MatchesSettings))
        {
            return;
        }

        // Order matters: recording is reset and old pages disposed before the children are
        // removed, and editor.Tag then records the id that the check above compares against.
        ResetRecording();
        DisposeSections();
        editor.Children.Clear();
        editorActions.Children.Clear();
        editor.Tag = context.content.Id;
        // The new settings panel also carries the definition id as its Tag.
        context.settings = new StackPanel { Tag = context.content.Id };
        editor.Children.Add(context.settings);
        context.loading = false;
        // The settings are not built here; the context's handler fills the panel when it raises
        // Loaded, after it has joined the visual tree.
        context.settings.Loaded += context.LoadSettingsHandler;
    }

    private void LoadNotePages(WidgetDefinition definition)
    {
        WidgetNoteEditor noteEditor = new() { owner = this, definition = definition };
        // Pages are read from the definition before the first Render call.
        noteEditor.pages = noteEditor.definition.GetNotePages();
        noteEditor.Render(false);
    }

    private void OnListTemplateApplied(object? sender, RoutedEventArgs e)
    {
        // Applying the template first makes sure its parts exist before FindName looks one up. The
        // cast throws if the named part is not a ScrollViewer.
        list.ApplyTemplate();
        ThemeHelper.OverlayOnScrollViewer((ScrollViewer)list.Template.FindName(UiStrings.jN(), list), stickyHeaderSurface);
    }

    private void OnListScrolled(object? sender, ScrollChangedEventArgs e) => UpdateStickyHeader();

    private void OnPanelSizeChanged(object? sender, SizeChangedEventArgs e) => UpdateStickyHeader();

    private void OnPanelVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // When shown, the header is recomputed. When hidden, the header is hidden and editor
        // animations are cleared so none keep running offscreen.
        if (IsVisible)
        {
            UpdateStickyHeader();
            return;
        }

        SetStickyHeaderShown(false);
        ThemeHelper.ClearAnimations(editor);
    }

    private void OnExpandedItemSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Also attached to the owner window's SizeChanged. It only acts when the expanded row's
        // body currently hosts the inline editor.
        if (expandedItem?.Content is WidgetItemContent content && content.BodySlot.Child == inlineEditorHost)
        {
            content.RefreshBodyHeight();
        }
    }

    /// <summary>
    /// A refresh request only moves focus to the expanded row's header.
    /// </summary>
    private void OnRefreshRequested(object? sender, RoutedEventArgs e) => FocusExpandedHeader();

    /// <summary>
    /// Creates a 36x32 icon-only button, appends it to HeaderActions and returns it so the caller
    /// can enable or disable it. The tooltip and automation name use the same translated text, and
    /// ShowOnDisabled keeps the tooltip visible while disabled. The context holds both button and
    /// icon for the enabled-state handler.
    /// </summary>
    private Button AddHeaderButton(string tooltip, string glyph, string automationId, Func<Task> action)
    {
        Button button = CreateButton(tooltip, action, false);
        var icon = ThemeHelper.CreateIconText(glyph, 16, UiStrings.dG());
        HeaderButtonContext context = new() { button = button, icon = icon };
        button.Content = icon;
        button.Width = 36; button.Height = 32; button.MinHeight = 32;
        button.Margin = new Thickness(4, 0, 0, 0); button.Padding = default;
        // Appearance is set only when CreateButton produced a Wpf.Ui button.
        if (button is Wpf.Ui.Controls.Button uiButton)
        {
            uiButton.Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary;
        }
        button.IsEnabledChanged += context.OnEnabledChanged;
        button.ToolTip = Localizer.Translate(tooltip);
        ToolTipService.SetShowOnDisabled(button, true);
        AutomationProperties.SetName(button, Localizer.Translate(tooltip));
        AutomationProperties.SetAutomationId(button, automationId);
        HeaderActions.Children.Add(button);
        return button;
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The editor follows the selection only outside refreshes, busy work and open
        // confirmations, and only when the selection is a ListBoxItem; a null selection is
        // ignored.
        if (!refreshing && !busy && !Confirming && list.SelectedItem is ListBoxItem)
        {
            UpdateEditor();
        }
    }

    private async void OnAutoSaveTick(object? sender, EventArgs e)
    {
        // Stopping the timer first makes each start yield a single tick. Nothing is saved when
        // there are no changes or the panel is busy or confirming. Failures are shown in the
        // status line instead of escaping this async void handler onto the dispatcher.
        autoSaveTimer.Stop();
        if (!HasChanges || busy || Confirming)
        {
            return;
        }

        try
        {
            await SaveConfigurationAsync();
        }
        catch (Exception exc)
        {
            status.Text = exc.Message;
            status.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.Hj());
        }
    }

    private void ShowIdleStatus(object? sender, EventArgs e)
    {
        ResetRecording();
        status.Text = Localizer.Translate(UiStrings.jn());
    }

    private void OnLoadedAttachWindow(object? sender, RoutedEventArgs e)
    {
        // Detaching first keeps repeated Loaded events from subscribing twice. GetWindow returns
        // null when the panel is not hosted in a Window, and then nothing is hooked.
        DetachOwnerWindow();
        ownerWindow = Window.GetWindow(this);
        if (ownerWindow is not null)
        {
            ownerWindow.Deactivated += OnWindowDeactivated;
            // Moving the window runs the confirmation-popup close handler. Resizing refreshes the
            // expanded body height, and key previews go to the confirmation key handler.
            ownerWindow.LocationChanged += OnConfirmationPopupClosed;
            ownerWindow.SizeChanged += OnExpandedItemSizeChanged;
            ownerWindow.PreviewKeyDown += OnConfirmationKeyDown;
        }
    }

    private async void OnFlushRequestedAsync(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Exceptions are caught so this async void handler reports them in the status line.
            await RefreshExtensionListAsync();
        }
        catch (Exception exc)
        {
            status.Text = exc.Message;
        }
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // Unloading stops auto-save, clears recording and confirmation, and unhooks the window.
        // Pending changes are not saved on this path.
        autoSaveTimer.Stop();
        ResetRecording();
        CloseConfirmation();
        DetachOwnerWindow();
    }

    private void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible)
        {
            ResetRecording();
            CloseConfirmation();
        }
    }

    /// <summary>
    /// Depth-first and pre-order: each child is yielded before its own descendants. For a parent
    /// with A containing B, then sibling C, all of type T, it yields A, B, C. The sequence is lazy,
    /// so the tree is read as it is enumerated.
    /// </summary>
    internal static IEnumerable<T> FindDescendants2<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, index);
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (T nested in FindDescendants2<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Builds synthetic PreviewKeyDown arguments for the primary keyboard with a zero timestamp.
    /// RoutedEvent has to be set before the args can be raised.
    /// </summary>
    private KeyEventArgs CreatePreviewKeyArgs(Key key) =>
        new(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };

    private bool HasDirtyInstanceInUse(KeyValuePair<(Guid, string), ExtensionFormState> p)
    {
        DirtyFormContext context = new() { formEntry = p };
        // Clean forms never count. A dirty form counts only if a current instance matches it, and
        // null contents yield false.
        if (context.formEntry.Value.IsDirty)
        {
            return extensionContents?.Instances.Any(context.MatchesInstance) ?? false;
        }

        return false;
    }

    private sealed class WidgetItemContent : StackPanel
    {
        /// <summary>
        /// A single transform shared by the chevron. motionRevision invalidates stale completion
        /// callbacks, and targetBodyHeight holds the last animated target for RefreshBodyHeight.
        /// </summary>
        private readonly RotateTransform chevronRotation;
        private int motionRevision;
        private double targetBodyHeight;
        public Wpf.Ui.Controls.Button Header { get; }
        public string DisplayTitle { get; set; }
        public TextBlock TitleText { get; }
        public TextBlock SubtitleText { get; }
        public TextBlock ChevronText { get; }
        public Border BodySlot { get; }
        public WrapPanel Actions { get; }
        public Button? DeleteButton { get; set; }
        public bool IsExpanded { get; private set; }
        /// <summary>
        /// Returns the display title instead of the type name.
        /// </summary>
        public override string ToString() => DisplayTitle;

        /// <summary>
        /// A list row: a header button with the title, the subtitle and a chevron that turns when
        /// the body opens, the row's action buttons beside it, and the body slot below, collapsed
        /// until the row is expanded. Clicking the header calls activate.
        /// </summary>
        public WidgetItemContent(Action activate)
        {
            DisplayTitle = string.Empty;
            TitleText = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            SubtitleText = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            chevronRotation = new RotateTransform();
            ChevronText = ThemeHelper.CreateIconText(UiStrings.kf(), 12, UiStrings.dF());
            ChevronText.Margin = new Thickness(12, 0, 0, 0);
            ChevronText.IsHitTestVisible = false;
            // A centred origin makes the chevron turn in place.
            ChevronText.RenderTransformOrigin = new Point(0.5, 0.5);
            ChevronText.RenderTransform = chevronRotation;
            var headerContent = new Grid();
            // The title takes the remaining width while the subtitle and chevron size to their
            // content. Long text is trimmed with an ellipsis.
            headerContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(SubtitleText, 1);
            Grid.SetColumn(ChevronText, 2);
            headerContent.Children.Add(TitleText);
            headerContent.Children.Add(SubtitleText);
            headerContent.Children.Add(ChevronText);
            Header = new Wpf.Ui.Controls.Button
            {
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                Padding = new Thickness(14, 8, 8, 8),
                MinHeight = 48,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = headerContent,
            };
            Header.Click += (_, _) => activate();
            Actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
            var heading = new Grid();
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(Actions, 1);
            heading.Children.Add(Header);
            heading.Children.Add(Actions);
            // The body starts collapsed and ignores input. ClipToBounds hides the child's overflow
            // while the height animates.
            BodySlot = new Border { Visibility = Visibility.Collapsed, IsHitTestVisible = false, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top };
            Children.Add(heading);
            Children.Add(BodySlot);
        }
        public void SetExpanded(bool expanded)
        {
            // Asking for the current state does nothing.
            if (IsExpanded == expanded) return;
            // The start height and angle are read before ResetMotion, which snaps both to the old
            // state's final values.
            double from = BodySlot.Visibility is Visibility.Visible ? BodySlot.ActualHeight : 0;
            double fromAngle = chevronRotation.Angle;
            ResetMotion();
            IsExpanded = expanded;
            BodySlot.IsHitTestVisible = expanded;
            // The body is made visible in both directions so a collapse can animate down to zero.
            // ResetMotion collapses it after that animation completes.
            BodySlot.Visibility = Visibility.Visible;
            chevronRotation.Angle = expanded ? 180 : 0;
            // With animations off, the row hidden or unloaded, or no body child, the final state
            // is applied at once.
            if (!SystemParameters.ClientAreaAnimation || !IsVisible || !IsLoaded || BodySlot.Child is null)
            {
                ResetMotion();
                return;
            }

            double to = 0;
            if (expanded)
            {
                // The child is measured at the available width with unbounded height to find the
                // open height. For example, width 300 with no margins measures at 300 wide.
                // Math.Max keeps the width positive. Collapsing targets 0.
                BodySlot.Child.Measure(new Size(Math.Max(1, ActualWidth - BodySlot.Margin.Left - BodySlot.Margin.Right), double.PositiveInfinity));
                to = BodySlot.Child.DesiredSize.Height;
            }
            AnimateBodyHeight(from, to, 160);
            chevronRotation.BeginAnimation(RotateTransform.AngleProperty, ThemeHelper.CreateEasedAnimation(fromAngle, expanded ? 180 : 0, 160));
        }

        public void RefreshBodyHeight()
        {
            // Acts only while the body is expanded and still animating. If the child's desired
            // height drifts more than half a pixel from the target, say 200 to 240, the animation
            // restarts from the current height toward 240.
            if (!IsExpanded || !BodySlot.HasAnimatedProperties || BodySlot.Child is null)
            {
                return;
            }

            double desiredHeight = BodySlot.Child.DesiredSize.Height;
            if (Math.Abs(desiredHeight - targetBodyHeight) > 0.5)
            {
                AnimateBodyHeight(BodySlot.ActualHeight, desiredHeight, 160);
            }
        }

        private void AnimateBodyHeight(double from, double to, int durationMilliseconds)
        {
            // The captured revision lets the completion handler tell whether a newer animation or
            // reset has happened since. The local Height is also set to the target, and the
            // animation overrides it while running.
            int revision = ++motionRevision;
            targetBodyHeight = to;
            BodySlot.Height = to;
            DoubleAnimation animation = ThemeHelper.CreateEasedAnimation(from, to, durationMilliseconds);
            animation.Completed += (_, _) =>
            {
                if (revision == motionRevision)
                {
                    ResetMotion();
                }
            };
            BodySlot.BeginAnimation(HeightProperty, animation);
        }

        private void ResetMotion()
        {
            // Bumping the revision makes pending completions ignore themselves. A null animation
            // removes the running one, and NaN restores automatic height.
            motionRevision++;
            BodySlot.BeginAnimation(HeightProperty, null);
            BodySlot.Height = double.NaN;
            BodySlot.Visibility = IsExpanded ? Visibility.Visible : Visibility.Collapsed;
            // Once collapsed, an Image child in the body is dropped.
            if (!IsExpanded && BodySlot.Child is System.Windows.Controls.Image)
            {
                BodySlot.Child = null;
            }
            chevronRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            chevronRotation.Angle = IsExpanded ? 180 : 0;
        }

        public System.Windows.Controls.Image? CaptureSnapshot(FrameworkElement destination)
        {
            // Returns null when animations are off, the row is hidden, or the body has no size.
            if (!SystemParameters.ClientAreaAnimation || !IsVisible || BodySlot.ActualWidth <= 0 || BodySlot.ActualHeight <= 0)
            {
                return null;
            }

            // The body's bounds are mapped into destination coordinates and clipped to the
            // destination's area.
            Rect source = BodySlot.TransformToVisual(destination).TransformBounds(new Rect(BodySlot.RenderSize));
            Rect clipped = Rect.Intersect(source, new Rect(destination.RenderSize));
            if (clipped.IsEmpty || clipped.Width <= 0 || clipped.Height <= 0)
            {
                return null;
            }

            DpiScale dpi = VisualTreeHelper.GetDpi(destination);
            // Renders the whole destination at device pixels. For example, 400 DIPs at scale 1.5
            // gives 600 pixels.
            RenderTargetBitmap rendered = new(
                (int)Math.Ceiling(destination.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(destination.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            rendered.Render(destination);
            // The crop rounds outward, flooring left and top and ceiling right and bottom. Right
            // and bottom are clamped so the rectangle stays inside the bitmap.
            int left = (int)Math.Floor(clipped.Left * dpi.DpiScaleX);
            int top = (int)Math.Floor(clipped.Top * dpi.DpiScaleY);
            int right = Math.Min(rendered.PixelWidth, (int)Math.Ceiling(clipped.Right * dpi.DpiScaleX));
            int bottom = Math.Min(rendered.PixelHeight, (int)Math.Ceiling(clipped.Bottom * dpi.DpiScaleY));
            CroppedBitmap cropped = new(rendered, new Int32Rect(left, top, right - left, bottom - top));
            cropped.Freeze();
            System.Windows.Controls.Image image = new() { Source = cropped };
            // Converts back to DIPs. The margin places the crop against the body's origin. For
            // example, with source.Left 10.2 at scale 1.5, left is floor(15.3)=15, which is 10
            // DIPs, so the margin is -0.2.
            image.Width = cropped.PixelWidth / dpi.DpiScaleX;
            image.Height = cropped.PixelHeight / dpi.DpiScaleY;
            image.Margin = new Thickness(left / dpi.DpiScaleX - source.Left, top / dpi.DpiScaleY - source.Top, 0, 0);
            image.HorizontalAlignment = HorizontalAlignment.Left;
            image.VerticalAlignment = VerticalAlignment.Top;
            image.IsHitTestVisible = false;
            image.Focusable = false;
            return image;
        }
    }

    private sealed class SaveRecorder : IWidgetConfigurationStore
    {
        /// <summary>
        /// Fail starts true, so SaveAsync returns a faulted task with an IOException until it is
        /// cleared.
        /// </summary>
        internal bool Fail = true;
        internal WidgetConfiguration Saved = new();

        /// <summary>
        /// Each Load returns a new default configuration.
        /// </summary>
        public WidgetConfiguration Load() => new();

        /// <summary>
        /// Only the asynchronous save path is supported; the synchronous one throws.
        /// </summary>
        public void Save(WidgetConfiguration configuration) => throw new NotSupportedException();

        public Task SaveAsync(WidgetConfiguration configuration)
        {
            if (Fail)
            {
                return Task.FromException(new IOException(UiStrings.aTi()));
            }

            // The JSON round trip stores a separate copy, so later changes to the passed
            // configuration do not alter Saved.
            Saved = JsonSerializer.Deserialize<WidgetConfiguration>(JsonSerializer.Serialize(configuration))!;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// As a record, two tags are equal when Id, Extension and Provider all match.
    /// </summary>
    private sealed record DefinitionTag(Guid Id, string Extension, string Provider);
}
