namespace App;

internal sealed partial class HudPainter {
    /// <summary>
    /// The static delegate fields start null and are filled on first use, then reused instead of
    /// allocated per call.
    /// </summary>
    private sealed class DelegateCache {
        public static Func<GlyphRun2, bool>? hasKeyGroupFilter;
        public static Func<GlyphRun2, int>? keyGroupSelector;
        public static readonly DelegateCache Instance = new DelegateCache();

        // Runs outside any key group carry KeyGroup -1.
        internal bool HasKeyGroup(GlyphRun2 run) => run.KeyGroup >= 0;

        internal int GetKeyGroup(GlyphRun2 run) => run.KeyGroup;
    }
}
