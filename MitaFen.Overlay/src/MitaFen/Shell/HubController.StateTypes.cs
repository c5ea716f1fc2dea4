using System.Numerics;
using System.Text;
using App.Controls;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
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

    private sealed record KeyLabel(string Key, string Label);

    private sealed record EntryChoice(string Label, MitaFen.ExtensionContracts.ToolbarEntry Entry);

    /// <summary>
    /// One entry of the host target list that extensions receive. Open, InstanceId and ViewId stay
    /// null where the target has no such state.
    /// </summary>
    private sealed record HostTargetDescriptor(MitaFen.ExtensionContracts.HostTarget Target, string? Name, bool? Open, Guid? InstanceId, string? ViewId);

    /// <summary>
    /// The settings hit and scroll state of one rendered frame, kept so a later frame can put it
    /// back. The lists and the card map are copied by the caller where needed.
    /// </summary>
    private sealed record LayoutSnapshot(List<HitRegion> Hits, List<ListRow> ReorderRegions, Dictionary<Guid, System.Windows.Rect> Cards,
        double Scale, System.Windows.Point Origin, double Offset, bool Layout, bool Position, System.Windows.Rect Presets,
        System.Windows.Rect LayoutArea, System.Windows.Rect Viewport, System.Windows.Rect Track, double ScrollMax,
        ScrollRegion? PresetRegion, ScrollRegion? ScreenRegion, ScrollRegion? PopupRegion, System.Windows.Rect Popup,
        ScrollRegion? NavRegion, ScrollRegion? ConfigurationRegion);

    /// <summary>
    /// The solved toolbar slot of one panel, with the inputs it was solved for, so it is solved
    /// again only when they change, and the eased move towards it.
    /// </summary>
    private sealed class ToolbarPlacement
    {
        public IReadOnlyList<Vector2[]> Obstacles = Array.Empty<Vector2[]>();
        public DockLayout? Request;
        public object? Scope;
        public DockSlot? Selection;
        public long Revision;
        public int Solves;
        public Vector3 MotionOffset;
        public double MotionStarted;
    }

    /// <summary>
    /// A panel or content window being carried by the drag hand towards another hand, the
    /// workspace or out of it. Destination is the receiving hand, or -1 for none.
    /// </summary>
    private sealed class SpatialTransfer
    {
        public string Target;
        public Guid Workspace;
        public HubWindow? Content;
        public Guid? ReturningContent;
        public ContentWindowTransaction? Transaction;
        public Matrix4x4 Start;
        public Matrix4x4 Body;
        public Matrix4x4 Plane;
        public float Width;
        public float Height;
        public Vector3 GrabPoint;
        public Matrix4x4 Preview;
        public Matrix4x4 PopOutOrigin;
        public Matrix4x4? PopOutPose;
        public readonly ProjectionMotion PopOutMotion = new();
        public float BodyWidth;
        public float OriginalBodyWidth;
        public int Destination = -1;
        public bool Detached;
        public bool PopOutCandidate;
        public bool RayCandidate;
        public float RayDistance;
        public bool WorkspaceCandidate;
    }

    /// <summary>
    /// The fade of one hint or notice surface: Value runs from 0 to 1 towards Wanted, stepped from
    /// Time, and Pose, Width and Direction place the surface.
    /// </summary>
    private sealed class NoticeAnimation
    {
        public bool Wanted;
        public float Value;
        public double Time;
        public Matrix4x4 Pose;
        public float Width;
        public float Direction;
    }

    /// <summary>
    /// A system notification on screen. Remaining counts down in milliseconds while it is the
    /// front notice; Position slides from From to Target starting at MoveAt.
    /// </summary>
    private sealed class ExpiringItem(SystemNotification item, double remaining)
    {
        public SystemNotification Item { get; } = item;
        public double Remaining = remaining;
        public bool Closing;
        public OverlaySurface? Surface;
        public bool Placed;
        public float Position;
        public float From;
        public float Target;
        public double MoveAt;
        public bool Painted;
        public int PaintKey;
    }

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

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(nameof(Label)).Append(" = ").Append(Label);
            builder.Append(", ").Append(nameof(Buffer)).Append(" = ").Append(Buffer);
            builder.Append(", ").Append(nameof(Apply)).Append(" = ").Append(Apply);
            builder.Append(", ").Append(nameof(KeyboardWasOpen)).Append(" = ").Append(KeyboardWasOpen);
            return true;
        }

        public override int GetHashCode()
        {
            int hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(label3);
            hash = hash * -1521134295 + EqualityComparer<TextEditBuffer>.Default.GetHashCode(buffer);
            hash = hash * -1521134295 + EqualityComparer<Action<double>>.Default.GetHashCode(apply);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(keyboardWasOpen);
            return hash;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NumberEditState);
        }

        public bool Equals(NumberEditState other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (other is null || EqualityContract != other.EqualityContract)
            {
                return false;
            }
            return EqualityComparer<string>.Default.Equals(label3, other.label3)
                && EqualityComparer<TextEditBuffer>.Default.Equals(buffer, other.buffer)
                && EqualityComparer<Action<double>>.Default.Equals(apply, other.apply)
                && keyboardWasOpen == other.keyboardWasOpen;
        }
    }
}
