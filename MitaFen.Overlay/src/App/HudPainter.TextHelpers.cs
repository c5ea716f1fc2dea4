/*
 * Lays out formatted text runs into wrapped rows, maps pointer positions to caret indices in
 * single-line and multi-line text inputs, and holds small callbacks that controls invoke with a
 * normalized pointer position. LineBuilder.AppendRun places each run on the current row and
 * flushes the row when it would overflow. When the incoming run starts with a character from a
 * given set, it moves the previous run's last segment down with it. CaretPositioner and
 * MultilineEditor cache per-index measurements and binary-search over text element boundaries so
 * the caret never lands inside a combined character. Two hand-written enumerators split text into
 * text elements and into words.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using App.Controls;
using MitaFen.Core;

namespace App;

internal sealed partial class HudPainter
{
    private sealed partial class LineBuilder
    {
        internal void AppendRun(TextRun run, FormattedText glyphs, double runWidth, double runHeight)
        {
            // Wraps only when the row already holds something, so a run wider than the row sits
            // alone on an empty row instead of wrapping forever. The 0.001 tolerance absorbs
            // rounding: with width 200, CurrentX 150 and runWidth 50, 200 is not above 200.001 and
            // the run stays.
            if (CurrentX > 0 && CurrentX + runWidth > width + 0.001)
            {
                bool carried = false;
                // A text run whose first character is in the UiStrings.aUd() set must not start a
                // row alone. The previous run, unless it is a block, is pulled down to the next
                // row with it.
                if (run.Icon.Length == 0 && run.Text.Length > 0 && Localization.UiStrings.aUd().Contains(run.Text[0]) && pending.Count > 0 && !pending[^1].BlockHeight.HasValue)
                {
                    // Removing the last run and rewinding CurrentX to its X frees the space it
                    // used on the current row.
                    PendingRun last = pending[^1];
                    pending.RemoveAt(pending.Count - 1);
                    CurrentX = last.X;
                    if (last.Glyphs != null)
                    {
                        // When the previous run splits into several segments, only its final
                        // segment is carried. For segments "a", " ", "word", the head "a " stays
                        // on this row and "word" moves down. Both pieces are re-formatted at scale
                        // 1.
                        string[] parts = EnumerateSegments(last.Run.Text).ToArray();
                        if (parts.Length > 1)
                        {
                            string head = string.Concat(parts[..^1]);
                            FormattedText headText = CreateText(head, last.Run.Highlight, 1);
                            pending.Add(new PendingRun(last.Run with { Text = head }, headText, CurrentX, headText.WidthIncludingTrailingWhitespace, headText.Height, null, 0, -1));
                            CurrentX += headText.WidthIncludingTrailingWhitespace;
                            FormattedText tailText = CreateText(parts[^1], last.Run.Highlight, 1);
                            last = new PendingRun(last.Run with { Text = parts[^1] }, tailText, CurrentX, tailText.WidthIncludingTrailingWhitespace, tailText.Height, null, 0, -1);
                        }
                    }
                    // Row height is recomputed from the runs that remain, because the removed run
                    // may have been the tallest. Block runs count with their BlockHeight.
                    rowHeight = pending.Count == 0 ? textHeight : Math.Max(textHeight, pending.Max(item => item.BlockHeight ?? item.Height));
                    // When nothing is left on the row, no flush happens, and the carried run is
                    // re-added at its own X on the same row.
                    if (pending.Count > 0)
                    {
                        FlushLine();
                    }
                    // The carried run is re-placed at whatever CurrentX is after flushing, and the
                    // incoming run follows it below.
                    pending.Add(last with { X = CurrentX });
                    CurrentX += last.Width;
                    rowHeight = Math.Max(rowHeight, last.Height);
                    carried = true;
                }
                // This is the ordinary wrap path, taken when no run was carried.
                if (!carried)
                {
                    FlushLine();
                }
            }
            // Whitespace-only text runs at the start of a row are dropped, so wrapped rows do not
            // begin with a space. Icon runs are kept even with empty text.
            if (CurrentX == 0 && run.Icon.Length == 0 && string.IsNullOrWhiteSpace(run.Text))
            {
                return;
            }
            pending.Add(new PendingRun(run, glyphs, CurrentX, runWidth, runHeight, null, 0, -1));
            CurrentX += runWidth;
            rowHeight = Math.Max(rowHeight, runHeight);
        }
    }

    /// <summary>
    /// Formats a run by index at the product of the two scales, for example captionScale 0.8 and
    /// FitScale 0.5 give scale 0.4.
    /// </summary>
    private sealed class RunFormatter
    {
        public double captionScale;
        public double FitScale;
        public LineBuilder Layout;

        internal FormattedText FormatRun(int index)
        {
            return Layout.CreateText(Layout.runs[index].Text, Layout.runs[index].Highlight, captionScale * FitScale);
        }
    }

    /// <summary>
    /// Adapts a one-axis activation to the two-axis callback by fixing the second coordinate at
    /// 0.5.
    /// </summary>
    private sealed class ActivateHandler
    {
        public Action<float, float> activate;

        internal void Activate(float position)
        {
            activate(position, 0.5f);
        }
    }

    /// <summary>
    /// Turns formatted text into geometry placed at the origin, filled white with no outline pen.
    /// </summary>
    private sealed class TextGeometryDrawing
    {
        public FormattedText text;

        internal Drawing CreateDrawing()
        {
            return new GeometryDrawing(Brushes.White, null, text.BuildGeometry(default(Point)));
        }
    }

    /// <summary>
    /// The pointer position is ignored; the stored action runs on every trigger.
    /// </summary>
    private sealed class ActionTrigger
    {
        public Action action;

        internal void Trigger(float position)
        {
            action();
        }
    }

    private sealed class CaretPositioner
    {
        /// <summary>
        /// Maps a string index to the width of the prefix before it, so each prefix is measured at
        /// most once per positioner.
        /// </summary>
        public Dictionary<int, double> measured;
        public string value;
        public HudPainter Owner;
        public double inputFont;
        public Action edit;
        public Func<TextEditBuffer>? currentBuffer;
        public TextEditBuffer buffer;
        public Rect bounds;
        public double offset;
        public Action? changed;

        internal double MeasureWidth(int index)
        {
            if (!measured.TryGetValue(index, out double measuredWidth))
            {
                // Width includes trailing whitespace, so a caret placed after a trailing space
                // lands after it and not before it.
                measuredWidth = new FormattedText(value.Substring(0, index), Owner.language.Culture, Owner.TextFlow, new Typeface(Owner.language.FontFamily), inputFont, CreateBrush(Owner.theme.Text), Owner.density).WidthIncludingTrailingWhitespace;
                measured[index] = measuredWidth;
            }
            return measuredWidth;
        }

        internal void MoveCaretHorizontal(float position)
        {
            // edit() runs before the buffer is resolved, and a buffer supplied by currentBuffer
            // takes precedence over the captured one. Without either buffer, nothing moves.
            edit();
            TextEditBuffer target = currentBuffer?.Invoke() ?? buffer;
            if (target == null)
            {
                return;
            }
            int[] stops = StringInfo.ParseCombiningCharacters(value).Append(value.Length).ToArray();
            // Converts the normalized position to a text x-coordinate by scaling by the bounds
            // width, removing a 16-unit inset and adding the scroll offset.
            double x = position * bounds.Width - 16 + offset;
            int low = 0;
            int high = stops.Length - 1;
            // A lower-bound search finds the first stop whose prefix width is at least x. It
            // relies on prefix widths growing with the index.
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (MeasureWidth(stops[mid]) < x)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }
            int best = low;
            // The search result is compared with the stop before it and the nearer one wins. With
            // widths 10 and 20 and x = 12, the distances are 2 and 8, so the stop at width 10 is
            // chosen. On a tie the later stop stays.
            if (low > 0 && Math.Abs(MeasureWidth(stops[low - 1]) - x) < Math.Abs(MeasureWidth(stops[low]) - x))
            {
                best = low - 1;
            }
            target.Move(stops[best], false);
            changed?.Invoke();
        }
    }

    private sealed class MultilineEditor
    {
        public HudPainter Owner;
        public Rect inner;
        /// <summary>
        /// Caches each index's glyph rectangle in the formatted text, including fallback
        /// rectangles.
        /// </summary>
        public Dictionary<int, Rect> glyphs;
        public FormattedText text;
        public string value;
        public Action edit;
        public Func<TextEditBuffer>? currentBuffer;
        public TextEditBuffer buffer;
        public Rect bounds;
        public double offset;
        public Action? changed;

        internal FormattedText CreateFormatted(string content)
        {
            // Text is formatted at 18 times fontScale and wrapped at inner.Width, so rectangles
            // computed here follow the same line breaks.
            return new FormattedText(content, Owner.language.Culture, Owner.TextFlow, new Typeface(Owner.language.FontFamily), 18 * Owner.fontScale, CreateBrush(Owner.theme.Text), Owner.density)
            {
                MaxTextWidth = inner.Width
            };
        }

        internal Rect GetGlyphRect(int index)
        {
            if (glyphs.TryGetValue(index, out Rect cached))
            {
                return cached;
            }
            // Uses the bounds of the one-character highlight at the index. This is empty at the
            // end of the text and can be empty or flat for some characters.
            Rect rect = text.BuildHighlightGeometry(default(Point), index, 1)?.Bounds ?? Rect.Empty;
            if (rect.IsEmpty || rect.Height <= 0)
            {
                // In that case the prefix is re-formatted with the UiStrings.fN() text appended,
                // and the position of the character placed at the index is measured instead.
                FormattedText extended = CreateFormatted(value.Substring(0, index) + Localization.UiStrings.fN());
                rect = extended.BuildHighlightGeometry(default(Point), index, 1)?.Bounds ?? Rect.Empty;
                if (rect.IsEmpty)
                {
                    // The last fallback is a 1-wide rectangle, 24 times fontScale tall, placed at
                    // the bottom of the extended text.
                    rect = new Rect(0, Math.Max(0, extended.Height - 24 * Owner.fontScale), 1, 24 * Owner.fontScale);
                }
            }
            return glyphs[index] = rect;
        }

        internal void MoveCaretToPoint(float positionX, float positionY)
        {
            edit();
            TextEditBuffer target = currentBuffer?.Invoke() ?? buffer;
            if (target == null)
            {
                return;
            }
            int[] stops = StringInfo.ParseCombiningCharacters(value).Append(value.Length).ToArray();
            // x removes a 16-unit inset without the offset, while y removes an 8-unit inset and
            // adds the offset.
            double x = positionX * bounds.Width - 16;
            double y = positionY * bounds.Height - 8 + offset;
            int low = 0;
            int high = stops.Length - 1;
            // Finds the first stop whose glyph bottom reaches y, which is on the first line at or
            // below the point. If y is below all text, the search ends at the last stop.
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (GetGlyphRect(stops[mid]).Bottom < y)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }
            double lineTop = GetGlyphRect(stops[low]).Top;
            int first = low;
            int last = low;
            // Widens the range to every stop whose glyph top lies within 0.5 of that line's top,
            // so the range covers the whole visual line.
            while (first > 0 && Math.Abs(GetGlyphRect(stops[first - 1]).Top - lineTop) < 0.5)
            {
                first--;
            }
            while (last + 1 < stops.Length && Math.Abs(GetGlyphRect(stops[last + 1]).Top - lineTop) < 0.5)
            {
                last++;
            }
            int best = first;
            // Within the line, the stop whose left edge is nearest x wins, and ties keep the
            // earlier stop.
            for (int i = first + 1; i <= last; i++)
            {
                if (Math.Abs(GetGlyphRect(stops[i]).Left - x) < Math.Abs(GetGlyphRect(stops[best]).Left - x))
                {
                    best = i;
                }
            }
            target.Move(stops[best], false);
            changed?.Invoke();
        }

        /// <summary>
        /// A one-axis call targets the vertical middle of the bounds.
        /// </summary>
        internal void MoveCaretToPoint(float positionX)
        {
            MoveCaretToPoint(positionX, 0.5f);
        }
    }

    private sealed class ButtonAction
    {
        public Action action;

        internal void Trigger(float position)
        {
            action();
        }
    }

    private sealed class SliderClosure
    {
        public Action<float> change;

        internal void SetValue(float position)
        {
            // The position is clamped before forwarding, so -0.2 becomes 0 and 1.3 becomes 1.
            change(Math.Clamp(position, 0f, 1f));
        }
    }

    private sealed class IconButtonClosure
    {
        public Action action;

        internal void Trigger(float position)
        {
            action();
        }
    }

    /// <summary>
    /// Draws the icon into a DrawingGroup sized to the bounds at the origin, with white passed for
    /// both brushes.
    /// </summary>
    private sealed class IconClosure
    {
        public string icon;
        public Rect bounds;

        internal Drawing CreateDrawing()
        {
            DrawingGroup group = new DrawingGroup();
            using (DrawingContext context = group.Open())
            {
                IconRenderer.DrawIcon(context, icon, new Rect(0, 0, bounds.Width, bounds.Height), Brushes.White, Brushes.White);
            }
            return group;
        }
    }

    private sealed class HitLookup
    {
        public float NormalizedX;
        public int width;
        public float NormalizedY;
        public int height;

        internal bool ContainsPoint(HitRegion region)
        {
            // The normalized point is scaled to pixels before the test, for example 0.25 times a
            // width of 800 gives x = 200.
            return region.Bounds.Contains(new Point(NormalizedX * width, NormalizedY * height));
        }
    }

    /// <summary>
    /// A hand-written iterator that yields words and separators. State 0 means not started, -3
    /// means the inner enumerator is live, 1 means a word was yielded with a separator still owed,
    /// 2 means a separator was yielded, 3 means the final word was yielded, -2 means disposed or
    /// reusable, and -1 means running or finished.
    /// </summary>
    private sealed class WordSplitEnumerator : IEnumerable<string>, IEnumerator<string>
    {
        private int state;
        private string current;
        private readonly int threadId;
        private string text;
        public string source;
        private StringBuilder? wordBuilder;
        private IEnumerator<string>? charEnumerator;
        private string? element;

        public WordSplitEnumerator(int state)
        {
            this.state = state;
            threadId = Environment.CurrentManagedThreadId;
        }

        void IDisposable.Dispose()
        {
            // The inner enumerator is released only in the states where it is open.
            if (state == -3 || state == 1 || state == 2)
            {
                ReleaseEnumerator();
            }
            wordBuilder = null;
            charEnumerator = null;
            element = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        wordBuilder = new StringBuilder();
                        // Replaces every UiStrings.kP() occurrence with UiStrings.Bx() before
                        // splitting into segments.
                        charEnumerator = EnumerateSegments(text.Replace(Localization.UiStrings.kP(), Localization.UiStrings.Bx())).GetEnumerator();
                        state = -3;
                        break;
                    case 1:
                        state = -3;
                        wordBuilder!.Clear();
                        current = element!;
                        state = 2;
                        return true;
                    case 2:
                        state = -3;
                        element = null;
                        break;
                    case 3:
                        state = -1;
                        return false;
                    default:
                        return false;
                }
                while (charEnumerator!.MoveNext())
                {
                    element = charEnumerator.Current;
                    char first = element[0];
                    // Letters, digits and both apostrophe forms below U+2E80, where the CJK blocks
                    // begin, extend the current word. Any other element is a separator, so "it's
                    // ok" yields "it's", " ", "ok". Characters from U+2E80 up are yielded one at a
                    // time.
                    if (first < 0x2E80 && (char.IsLetterOrDigit(first) || first == '\'' || first == '\u2019'))
                    {
                        wordBuilder!.Append(element);
                        continue;
                    }
                    // A pending word is yielded first, and state 1 makes the next call yield the
                    // separator element that ended it.
                    if (wordBuilder!.Length > 0)
                    {
                        current = wordBuilder.ToString();
                        state = 1;
                        return true;
                    }
                    current = element;
                    state = 2;
                    return true;
                }
                ReleaseEnumerator();
                charEnumerator = null;
                // A word still being built at the end is yielded with state 3, so the following
                // call returns false.
                if (wordBuilder!.Length > 0)
                {
                    current = wordBuilder.ToString();
                    state = 3;
                    return true;
                }
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        private void ReleaseEnumerator()
        {
            state = -1;
            charEnumerator?.Dispose();
        }

        string IEnumerator<string>.Current => current;

        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => current;

        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            WordSplitEnumerator enumerator;
            // The enumerable is reused as its own enumerator only when it is in state -2 and still
            // on the creating thread. Otherwise a fresh instance is made, and each one copies
            // source into text.
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new WordSplitEnumerator(0);
            }
            enumerator.text = source;
            return enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// Yields each text element of source in turn, with the same reuse-or-copy rule in
    /// GetEnumerator as the word enumerator.
    /// </summary>
    private sealed class TextElementSplitEnumerator : IEnumerable<string>, IEnumerator<string>
    {
        private int state;
        private string current;
        private readonly int threadId;
        private string text;
        public string source;
        private TextElementEnumerator? enumerator;

        public TextElementSplitEnumerator(int state)
        {
            this.state = state;
            threadId = Environment.CurrentManagedThreadId;
        }

        void IDisposable.Dispose()
        {
            enumerator = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
                case 0:
                    state = -1;
                    // The element enumerator is created on the first MoveNext, so later changes to
                    // source before that call still take effect.
                    enumerator = StringInfo.GetTextElementEnumerator(text);
                    break;
                case 1:
                    state = -1;
                    break;
                default:
                    return false;
            }
            if (enumerator!.MoveNext())
            {
                current = enumerator.GetTextElement();
                state = 1;
                return true;
            }
            return false;
        }

        string IEnumerator<string>.Current => current;

        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => current;

        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            TextElementSplitEnumerator result;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                result = this;
            }
            else
            {
                result = new TextElementSplitEnumerator(0);
            }
            result.text = source;
            return result;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// Carries an edge count together with the painter and a pen so they can be passed as one
    /// value.
    /// </summary>
    private struct EdgeState
    {
        public int edges;
        public HudPainter Owner;
        public Pen Pen;
    }
}
