/*
 * ContentWindowTransaction records a workspace as JSON and later checks a live workspace against
 * that record. It extracts or returns one content window only if nothing has changed, and builds
 * its result on a fresh copy, leaving the caller's workspace untouched. TextEditBuffer keeps text
 * with a caret and an anchor. It snaps positions to text-element boundaries and enforces a length
 * limit and a character filter on insertion.
 */
using System.Globalization;

namespace MitaFen.Core;

/// <summary>Commits a displacement only while the immutable baseline and content still agree.</summary>
public sealed class ContentWindowTransaction(Workspace workspace, Guid content) {
    private readonly Guid workspaceId = workspace.Id;
    private readonly Guid contentId = content;
    /// <summary>
    /// Taken once at construction, so any later edit to the workspace makes both Try methods fail.
    /// </summary>
    private readonly string baseline = JSON(workspace);

    private static string JSON(Workspace value) => System.Text.Json.JsonSerializer.Serialize(value);
    private bool Current(Workspace value, out Workspace copy) {
        copy = null;
        if (value.Id != workspaceId || JSON(value) != baseline ||
            !value.Windows.Any(item => item.Id == contentId && item.Visible && !item.Locked)) {
            return false;
        }
        // The copy comes from the baseline, which equals the current workspace's JSON, so edits to
        // it never reach the caller's object.
        copy = System.Text.Json.JsonSerializer.Deserialize<Workspace>(baseline)!;
        return true;
    }

    public bool TryExtract(Workspace current, ContentWindowPlacement placement, out Workspace prepared) {
        prepared = null;
        // Fails when the window is already extracted, so a second extract needs a return first.
        if (!placement.Valid() || !Current(current, out var copy) || copy.ContentWindows.ContainsKey(contentId)) return false;
        // The JSON round trip stops the prepared workspace from sharing the caller's placement
        // instance.
        copy.ContentWindows[contentId] = System.Text.Json.JsonSerializer.Deserialize<ContentWindowPlacement>(
            System.Text.Json.JsonSerializer.Serialize(placement))!;
        // The stage moves to the first window Presents accepts, or to null if there is none.
        if (copy.StageWindowId == contentId || !copy.Windows.Any(item => copy.Presents(item) && item.Id == copy.StageWindowId))
            copy.StageWindowId = copy.Windows.FirstOrDefault(copy.Presents)?.Id;
        prepared = copy;
        return true;
    }

    public bool TryReturn(Workspace current, out Workspace prepared) {
        prepared = null;
        if (!Current(current, out var copy) || !copy.ContentWindows.Remove(contentId)) return false;
        // Keys are collected with ToArray first so that the dictionary is not changed while it is
        // being enumerated.
        foreach (var key in copy.HandPanels.Where(item => item.Value.Target == WindowTarget.Content(contentId))
                     .Select(item => item.Key).ToArray()) copy.HandPanels.Remove(key);
        // Current guaranteed a match; Single throws only if the id occurs twice.
        var independent = copy.Windows.Single(item => item.Id == contentId);
        if (copy.StageMode) {
            copy.StageWindowId = contentId;
            prepared = copy;
            return true;
        }
        // The window is centered over the displaced windows and placed one Gap above them. For
        // example, spans 0..1000, width 400, top 100, gap 10, height 200 give (300, -110); with no
        // displaced windows the target is (0, 0).
        var displaced = copy.Windows.Where(item => item.Id != contentId && copy.Presents(item)).ToArray();
        double targetX = displaced.Length == 0 ? 0
            : (displaced.Min(item => item.X) + displaced.Max(item => item.X + item.Width) - independent.Width) / 2;
        double targetY = displaced.Length == 0 ? 0
            : displaced.Min(item => item.Y) - copy.Gap - independent.Height;
        var offsets = copy.Windows.Where(item => item.Id != contentId && item.Visible)
            .ToDictionary(item => item.Id, item => (item.X, item.Y));
        independent.AttachedTo = null;
        foreach (var dependent in copy.Windows.Where(item => item.AttachedTo == contentId)) dependent.AttachedTo = null;
        // After this reflow, each visible root window gets its old position back through its
        // layout offset. Children whose parent was recorded are skipped because they follow that
        // parent.
        copy.Reflow();
        foreach (var item in copy.Windows.Where(item => item.Id != contentId && item.Visible)) {
            if (item.AttachedTo is Guid parent && offsets.ContainsKey(parent)) continue;
            var before = offsets[item.Id];
            item.LayoutOffsetX += before.X - item.X;
            item.LayoutOffsetY += before.Y - item.Y;
        }
        // Only the returned window moves to the target; the second reflow applies that offset.
        independent.LayoutOffsetX += targetX - independent.X;
        independent.LayoutOffsetY += targetY - independent.Y;
        copy.Reflow();
        prepared = copy;
        return true;
    }
}

/// <summary>Text-element-aware text buffer for focused controls.</summary>
public sealed class TextEditBuffer {
    public string Text { get; private set; } = "";
    public int Caret { get; private set; }
    public int Anchor { get; private set; }
    public int Start => Math.Min(Caret, Anchor);
    public int Length => Math.Abs(Caret - Anchor);
    public string Selection => Text.Substring(Start, Length);
    public int MaximumLength { get; }
    public bool Multiline { get; }
    public TextEditBuffer(string text) : this(text, 48, false) { }
    public TextEditBuffer(string text, int maximumLength, bool multiline = false) {
        if (maximumLength < 1 || maximumLength > 16384)
            throw new ArgumentOutOfRangeException(nameof(maximumLength));
        MaximumLength = maximumLength;
        Multiline = multiline;
        Text = text;
        Caret = Anchor = text.Length;
    }
    public void Move(int position, bool extend = false) {
        // For ties, the earlier boundary wins; with boundaries 0, 1, 3 and position 2, the caret
        // goes to 1.
        Caret = Boundaries().OrderBy(item => Math.Abs(item - position)).First();
        if (!extend) Anchor = Caret;
    }
    public void Step(int direction, bool extend = false) {
        // A plain step collapses the selection to its edge in the stepping direction.
        if (!extend && Length > 0) {
            Move(direction < 0 ? Start : Start + Length, false);
            return;
        }
        var boundaries = Boundaries();
        var index = Array.IndexOf(boundaries, Caret);
        Move(boundaries[Math.Clamp(index + direction, 0, boundaries.Length - 1)], extend);
    }
    public void SelectAll() { Anchor = 0; Caret = Text.Length; }
    public void Insert(string value) {
        if (Multiline) value = value.Replace("\r\n", "\n").Replace('\r', '\n');
        value = new(value.Where(item => !char.IsControl(item) || (Multiline && (item == '\n' || item == '\t'))).ToArray());
        // This counts the room left once the selection is replaced; for example, a maximum of 10,
        // text of 8 and a selection of 3 leave 5.
        var available = MaximumLength - (Text.Length - Length);
        if (value.Length > available) {
            // The cut falls on the last text-element boundary within the limit, so no combined
            // character is split.
            var boundaries = StringInfo.ParseCombiningCharacters(value).Append(value.Length).Where(item => item <= Math.Max(0, available)).ToArray();
            value = value[..boundaries[^1]];
        }
        var start = Start;
        Text = Text.Remove(start, Length).Insert(start, value);
        Caret = Anchor = start + value.Length;
    }
    public void Delete(bool back) {
        // With no selection, one element is selected toward the direction and then removed; at
        // either end nothing changes.
        if (Length == 0) Step(back ? -1 : 1, true);
        Insert("");
    }
    public void Line(int direction, bool extend = false) {
        var contentBefore = Caret == 0 ? -1 : Text.LastIndexOf('\n', Caret - 1);
        var contentStart = contentBefore < 0 ? 0 : contentBefore + 1;
        // Column is counted in UTF-16 units from the start of the line.
        var column = Caret - contentStart;
        if (direction < 0) {
            if (contentStart == 0) { Move(0, extend); return; }
            var contentEnd = contentStart - 1;
            var previous = contentEnd == 0 ? -1 : Text.LastIndexOf('\n', contentEnd - 1);
            // The column is clamped to the end of the previous line; on the first line the caret
            // goes to 0.
            Move(Math.Min(contentEnd, (previous < 0 ? 0 : previous + 1) + column), extend);
        } else {
            var newline = Text.IndexOf('\n', Caret);
            if (newline < 0) { Move(Text.Length, extend); return; }
            var nextEnd = Text.IndexOf('\n', newline + 1);
            // On the last line the caret goes to the end of the text; otherwise the column is
            // clamped to the next line's end.
            Move(Math.Min(nextEnd < 0 ? Text.Length : nextEnd, newline + 1 + column), extend);
        }
    }
    private int[] Boundaries() => StringInfo.ParseCombiningCharacters(Text).Append(Text.Length).ToArray();
}
