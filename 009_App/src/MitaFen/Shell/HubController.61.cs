using System.Numerics;
using System.Text;
using App.Controls;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private sealed partial class HelpTopic : IEquatable<HelpTopic>
    {
        /// <summary>
        /// The hint dictionary is compared by reference, so two topics with equal content in
        /// separate dictionaries hash and compare as different. The multiply wraps on overflow
        /// unless checked arithmetic is on. A null string hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(id2);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(chapter);
            hash = hash * -1521134295 + EqualityComparer<Dictionary<string, HelpAction>>.Default.GetHashCode(hints);
            return hash;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HelpTopic);
        }

        public bool Equals(HelpTopic other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (other is null || EqualityContract != other.EqualityContract)
            {
                return false;
            }
            return EqualityComparer<string>.Default.Equals(id2, other.id2)
                && EqualityComparer<string>.Default.Equals(chapter, other.chapter)
                && EqualityComparer<Dictionary<string, HelpAction>>.Default.Equals(hints, other.hints);
        }

        /// <summary>
        /// The copy shares the original's hint dictionary, so a clone stays equal to its source,
        /// and changes to either one's hints show in both.
        /// </summary>
        public HelpTopic Clone()
        {
            return new HelpTopic(this);
        }

        private HelpTopic(HelpTopic original)
        {
            id2 = original.id2;
            chapter = original.chapter;
            hints = original.hints;
        }

        public void Deconstruct(out string topicId, out string topicChapter, out Dictionary<string, HelpAction> topicHints)
        {
            topicId = Id;
            topicChapter = Chapter;
            topicHints = Hints;
        }
    }

    /// <summary>
    /// Panning sits outside the positional list but is still an instance field, so the record's
    /// equality also compares it.
    /// </summary>
    private sealed record LearningScrollState(string Key, int Hand, int Generation, int Region, bool Thumb, double PointerY, double Start,
        double Grab, HitRegion Button)
    {
        public bool Panning;
    }

    private sealed class HelpView : PanelState
    {
        public List<HitRegion> Hits = [];
        public Dictionary<int, ScrollRegion> Regions = [];
        /// <summary>
        /// The field is readonly, so the dictionary itself is never replaced. Only its entries
        /// change, unlike Hits and Regions.
        /// </summary>
        public readonly Dictionary<int, double> Offsets = [];
        public StaRenderer Raster;
        public Task<StaRenderer.RenderResult> Job;
        public PendingRender Pending;
        public string PublishedContent = "";
        public string Painted = "";
    }

    private sealed record PendingRender(string Content, List<HitRegion> Hits, Dictionary<int, ScrollRegion> Regions);

    internal sealed record PromptCard(string Title, string Subtitle, string Icon, string Prompt);

    /// <summary>
    /// Window stays null for hits that are not on a desktop window.
    /// </summary>
    private record PointerHit(string Kind, OverlaySurface Surface, Vector2 Uv, float Distance, HubWindow Window = null);
    private sealed record SettingsPage(string[] Groups);

    private sealed partial class NumberEditState : IEquatable<NumberEditState>
    {
        private readonly string label3;
        private readonly TextEditBuffer buffer;
        private readonly Action<double> apply;
        private readonly bool keyboardWasOpen;

        public NumberEditState(string Label, TextEditBuffer Buffer, Action<double> Apply, bool KeyboardWasOpen)
        {
            label3 = Label;
            buffer = Buffer;
            apply = Apply;
            keyboardWasOpen = KeyboardWasOpen;
        }

        private Type EqualityContract => typeof(NumberEditState);

        public string Label { get { return label3; } init { label3 = value; } }
        public TextEditBuffer Buffer { get { return buffer; } init { buffer = value; } }
        public Action<double> Apply { get { return apply; } init { apply = value; } }
        public bool KeyboardWasOpen { get { return keyboardWasOpen; } init { keyboardWasOpen = value; } }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(nameof(NumberEditState));
            builder.Append(" { ");
            // A space goes before the closing brace only when members were printed, giving
            // "NumberEditState { ... }" or "NumberEditState {}".
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
    }
}
