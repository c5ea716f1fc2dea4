/*
 * Provides three pieces of overlay UI logic: a snapper that pulls a requested value onto a nearby
 * entry of a list and holds it there, a fade timer that hides and fades after inactivity, and a
 * panel that lists presets and lets the user rename, copy and delete them. The panel reads its
 * list through the read delegate and sends each change through the write delegate, whose returned
 * array replaces the shown list. A busy flag and a dirty counter of unsaved renames gate
 * refreshes, expansion and commands, so a background refresh does not rebuild rows while a name is
 * being edited.
 */
using Launcher;
using Localization;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.Host
{
    /// <summary>
    /// Snaps to the nearest mode in 60..1600 when the request is within 2% of it or has crossed it
    /// since the last call, then holds it while requests stay within 4.5%. With modes {60,120}: 118
    /// snaps to 120 (2 ≤ 2.4), 124 stays at 120 (4 ≤ 5.4), and 126 releases the hold (6 &gt; 5.4)
    /// and is returned as is, since 124 and 126 lie on the same side of 120.
    /// </summary>
    internal sealed class FrequencySnapper
    {
        private double? held;
        private double? previous;
        internal bool Snapped => held != null;
        internal void Reset() { previous = held = null; }
        internal double Snap(double desired, double[] modes)
        {
            // previous is overwritten before the checks, so before holds the prior call's request
            // for the crossing test.
            var before = previous;
            previous = desired;
            if (held is { } prior && modes.Any(value => Math.Abs(value - prior) < 0.01) && Math.Abs(desired - prior) <= prior * .045) return prior;
            held = null;
            // FirstOrDefault yields 0 when no mode is in 60..1600, which the snap > 0 test
            // rejects.
            var snap = modes.Where(value => value is >= 60 and <= 1600).OrderBy(value => Math.Abs(value - desired)).FirstOrDefault();
            // The product is negative only when the prior and current requests straddle the mode,
            // e.g. 110 then 130 around 120 gives -10 × 10 < 0, so a fast sweep past a mode still
            // lands on it.
            if (snap > 0 && (Math.Abs(snap - desired) <= snap * .02 || (before is { } last && (last - snap) * (desired - snap) < 0)))
            { held = snap; return snap; }
            return desired;
        }
    }

    /// <summary>
    /// Counts inactivity in milliseconds (timeoutSeconds × 1000). Once Hidden is set, activity and
    /// hover do not clear it; only Reset, a zero timeout or pinned does.
    /// </summary>
    internal sealed class FadeState
    {
        public bool Hidden { get; private set; }

        public float Opacity { get; private set; } = 1;
        private double last = double.NaN, activity;
        private bool previousHover;
        public void Reset() { last = double.NaN; Hidden = false; Opacity = 1; previousHover = false; }
        public void Update(double now, int timeoutSeconds, bool active, bool pinned, bool hover)
        {
            // The step is clamped to 0..100 ms, so a stall or a backward clock moves opacity at
            // most one 100 ms step; the first call after Reset adds no step and starts the
            // activity clock.
            var elapsed = double.IsNaN(last) ? 0 : Math.Clamp(now - last, 0, 100);
            if (double.IsNaN(last)) activity = now;
            last = now;
            if (timeoutSeconds == 0 || pinned) { Hidden = false; activity = now; }
            else if (!Hidden)
            {
                // previousHover keeps the overlay active for one more update after the pointer
                // leaves.
                if (active || hover || previousHover) activity = now;
                else if (now - activity >= timeoutSeconds * 1000) Hidden = true;
            }
            previousHover = hover;
            // A full fade out takes 180 ms and a fade in 140 ms; a 16 ms step while hidden lowers
            // opacity by about 0.089.
            Opacity = Math.Clamp(Opacity + (float)(elapsed / (Hidden ? 180 : 140)) * (Hidden ? -1 : 1), 0, 1);
        }
    }

    internal sealed class PresetListPanel : StackPanel
    {
        private readonly Func<Task<Preset[]>> read;
        private readonly Func<WorkspaceCommand, Task<Preset[]>> write;
        private readonly Func<int> revision;
        private readonly StackPanel rows = new();
        private readonly TextBlock status = ThemeHelper.CreateTextBlock(UiStrings.Ue(), 12.5, true);
        private bool busy;
        /// <summary>
        /// dirty counts rows whose name box differs from the stored name; readRevision is the
        /// revision seen at the last applied read.
        /// </summary>
        private int dirty, readRevision = int.MinValue;
        private Guid? deletePending, expandedId;
        private Preset[] snapshot = [];
        private DateTime nextRead;
        internal bool CanHibernate => !busy && dirty == 0;
        internal async Task RefreshAsync(bool force = false)
        {
            // Unforced refreshes wait 2 s after the last attempt (5 s after a failure), skip while
            // the panel has keyboard focus, and skip when revision reports the value already read;
            // with no revision delegate the comparison is against null and never matches.
            if (busy || dirty > 0 || !force && (DateTime.UtcNow < nextRead || IsKeyboardFocusWithin || (revision?.Invoke() == readRevision))) return;
            var currentRevision = revision?.Invoke() ?? 0;
            busy = true;
            nextRead = DateTime.UtcNow.AddSeconds(2);
            try
            {
                var record = await read();
                // Rechecked after the await because editing or focus may have begun during the
                // read; the result is then dropped and readRevision left unchanged.
                if (dirty == 0 && (force || !IsKeyboardFocusWithin))
                {
                    // Rows are rebuilt only when the contents differ; a changed list also cancels
                    // a pending delete confirmation.
                    if (!snapshot.SequenceEqual(record)) { snapshot = record; deletePending = null; Render(); }
                    readRevision = currentRevision;
                    status.Text = UiStrings.Bx();
                }
            }
            catch (Exception error) { status.Text = Localizer.Translate(error.Message); nextRead = DateTime.UtcNow.AddSeconds(5); }
            finally { busy = false; }
        }
        internal PresetListPanel(Func<Task<Preset[]>> read, Func<WorkspaceCommand, Task<Preset[]>> write, Func<int> revision = null)
        {
            this.read = read;
            this.write = write;
            this.revision = revision;
            // Refresh is docked right and added before the heading, so the heading, as the last
            // DockPanel child, fills the remaining width.
            var actions = new DockPanel { Margin = new(0, 0, 0, 12) };
            var refresh = ThemeHelper.CreateButton(UiStrings.UF(), false);
            refresh.Margin = new(12, 0, 0, 0);
            DockPanel.SetDock(refresh, Dock.Right);
            refresh.Click += async (_, _) =>
            {
                if (busy) return;
                // A refresh would rebuild the rows and discard unsaved text, so the click only
                // shows a message.
                if (dirty > 0) { status.Text = Localizer.Translate(UiStrings.awg()); return; }
                await RefreshAsync(true);
            };
            actions.Children.Add(refresh);
            var heading = ThemeHelper.CreateTextBlock(UiStrings.Uf(), 12.5, true);
            heading.VerticalAlignment = VerticalAlignment.Center;
            actions.Children.Add(heading);
            Children.Add(actions);
            Children.Add(ThemeHelper.CreateClippedGroup(rows));
            status.Margin = new(0, 8, 0, 0);
            Children.Add(status);
        }
        /// <summary>
        /// Sends one command and shows the returned array; on failure the old rows, including
        /// edited text, stay and the error message is shown.
        /// </summary>
        private async Task Run(WorkspaceCommand command)
        {
            if (busy) return;
            busy = true; rows.IsEnabled = false; status.Text = Localizer.Translate(UiStrings.atl());
            try
            {
                var command2 = await write(command);
                snapshot = command2; dirty = 0; deletePending = null; Render();
                status.Text = Localizer.Translate(UiStrings.atM());
            }
            catch (Exception error) { status.Text = Localizer.Translate(error.Message); }
            finally { busy = false; rows.IsEnabled = true; }
        }
        private void Render()
        {
            // dirty restarts at 0 because every name box is recreated unedited.
            rows.Children.Clear(); dirty = 0;
            if (snapshot.Length == 0)
            {
                var empty = ThemeHelper.CreateTextBlock(UiStrings.Ey(), 12.5, true);
                empty.Margin = new(16, 14, 16, 14);
                rows.Children.Add(empty); return;
            }
            foreach (var preset in snapshot)
            {
                var title = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 14, false);
                title.Text = preset.Name;
                var state = ThemeHelper.CreateTextBlock(preset.Active ? UiStrings.UG() : UiStrings.IW(), 12, true);
                if (preset.Active) { state.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.DD()); state.FontWeight = FontWeights.SemiBold; }
                // Only the row matching expandedId starts expanded, so at most one row keeps its
                // expansion across a rebuild.
                var content = new StackPanel { Margin = new(16, 12, 16, 12), Visibility = expandedId == preset.Id ? Visibility.Visible : Visibility.Collapsed };
                var nameLabel = ThemeHelper.CreateTextBlock(UiStrings.Ug(), 12.5, false);
                nameLabel.FontWeight = FontWeights.SemiBold; nameLabel.Margin = new(0, 0, 0, 6); content.Children.Add(nameLabel);
                var renameRow = new Grid();
                renameRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MinWidth = 200 });
                renameRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                var name = new TextBox { Text = preset.Name, MaxLength = 48, MinHeight = 32, Padding = new(10, 5, 10, 5), VerticalContentAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(name, Localizer.Translate(UiStrings.Ug()));
                renameRow.Children.Add(name);
                var changed = false;
                var save = ThemeHelper.CreateButton(UiStrings.UH(), true);
                save.Margin = new(10, 0, 0, 0); save.MinHeight = 32; save.IsEnabled = false;
                save.Click += async (_, _) => await Run(new(UiStrings.jz(), preset.Id, preset.Name, name.Text));
                Grid.SetColumn(save, 1);
                renameRow.Children.Add(save);
                content.Children.Add(renameRow);
                var row = ThemeHelper.CreateStatusIndicator(title, state, content, 0, true);
                Button Add(string text, Action action)
                {
                    var button = ThemeHelper.CreateButton(text, false);
                    button.Margin = new(0, 0, 6, 0); button.MinHeight = 30; button.Height = 32; button.Padding = new(10, 4, 10, 4);
                    button.Click += (_, _) => action();
                    row.Actions.Children.Add(button); return button;
                }
                var copy = Add(UiStrings.fP(), () => Run(new(UiStrings.KA(), preset.Id, preset.Name, UiStrings.Bx())));
                // Delete takes two clicks: the first marks the preset pending and re-renders to
                // show the confirm text, the second sends the command.
                var remove = Add(deletePending == preset.Id ? UiStrings.Uh() : UiStrings.ih(), () =>
                {
                    if (deletePending != preset.Id) { deletePending = preset.Id; Render(); return; }
                    _ = Run(new(UiStrings.ia(), preset.Id, preset.Name, UiStrings.Bx()));
                });
                remove.Margin = new(0); remove.IsEnabled = snapshot.Length > 1;
                // Expansion is locked while a command runs or any row has unsaved text.
                row.Header.Click += (_, _) => { if (busy || dirty > 0) return; var expanded = !row.IsExpanded; row.SetExpanded(expanded); expandedId = expanded ? preset.Id : null; };
                // Escape restores the stored name, which through TextChanged takes the row back
                // out of dirty.
                name.KeyDown += async (_, e) =>
                {
                    if (e.Key == Key.Enter && save.IsEnabled) { e.Handled = true; await Run(new(UiStrings.jz(), preset.Id, preset.Name, name.Text)); }
                    else if (e.Key == Key.Escape) { name.Text = preset.Name; e.Handled = true; }
                };
                name.TextChanged += (_, _) =>
                {
                    var current = name.Text != preset.Name;
                    // dirty moves only when this row flips between edited and unedited, so typing
                    // then restoring the original name goes +1 then -1 however many keys were
                    // pressed.
                    if (changed != current) { dirty += current ? 1 : -1; changed = current; }
                    // Save needs a non-blank name; copy, delete and all other rows are disabled
                    // while this name is edited, so only one row holds edits at a time.
                    save.IsEnabled = changed && name.Text.Trim().Length > 0; copy.IsEnabled = !changed; remove.IsEnabled = !changed && snapshot.Length > 1;
                    foreach (UIElement element in rows.Children) if (element != row) element.IsEnabled = !changed;
                };
                rows.Children.Add(row);
            }
            // The last row drops its border so no divider is drawn below it.
            if (rows.Children.Count > 0 && rows.Children[^1] is Border lastRow) lastRow.BorderThickness = new(0);
        }
    }
}
