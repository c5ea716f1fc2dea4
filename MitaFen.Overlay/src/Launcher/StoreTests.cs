/*
 * Runs a self-check scenario against ClipboardMonitor and reports each outcome through the
 * caller's check callback, with a localized message. It first tests the static MergeItems list
 * logic: the size cap, removing duplicates, ordering and moving an entry to the front. It then
 * drives a live monitor through FakeBackend, whose sequence counter and next entry simulate
 * outside clipboard changes. SpinWait polling and fixed sleeps give the monitor time to react, so
 * the steps depend on each other and must run in order.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Host;
using Localization;

namespace Launcher;

static class StoreTests
{
    internal static void RunStoreScenario(Action<bool, string> check)
    {
        var items = Array.Empty<ClipboardEntry>();
        for (var index = 0; index < 120; index++)
            items = ClipboardMonitor.MergeItems(items, new ClipboardEntry(Guid.NewGuid(), UiStrings.StoreTestItemPrefix() + index, null), 25);
        check(items.Length == 25 && items[0].Text == UiStrings.StoreTestNewestItem(), UiStrings.StoreTestLimitMessage());
        // The re-added entry has a fresh Guid, so the following check expects duplicates to be
        // detected by their text.
        items = ClipboardMonitor.MergeItems(items, new ClipboardEntry(Guid.NewGuid(), UiStrings.StoreTestNewestItem(), null), 25);
        check(items.Length == 25 && items.Count(item => item.Text == UiStrings.StoreTestNewestItem()) == 1, UiStrings.StoreTestDuplicateMessage());
        // Expects items 119 down to 95, which are the 25 newest of the 120 inserts, listed newest
        // first.
        check(items.Select(item => item.Text).SequenceEqual(Enumerable.Range(95, 25).Reverse().Select(index => UiStrings.StoreTestItemPrefix() + index)), UiStrings.StoreTestOrderMessage());
        // Merges the eighth entry again; it is expected to move to the front without being
        // duplicated.
        items = ClipboardMonitor.MergeItems(items, items[7], 25);
        check(items[0].Text == UiStrings.StoreTestMovedItem() && items.Count(item => item.Text == UiStrings.StoreTestMovedItem()) == 1, UiStrings.StoreTestMoveMessage());

        var backend = new FakeBackend();
        using var service = new ClipboardMonitor(backend, false);
        // Gives the monitor time to start before the first simulated clipboard change.
        Thread.Sleep(25);
        backend.next = new ClipboardEntry(Guid.NewGuid(), UiStrings.StoreTestExternalText(), null);
        // Bumping sequence is how FakeBackend signals a clipboard change; the monitor is expected
        // to read next after it.
        backend.sequence++;
        check(SpinWait.SpinUntil(() => service.Items.Length == 1, 1500), UiStrings.StoreTestReadMessage());
        service.AddTextAsync(UiStrings.StoreTestWrittenText());
        check(SpinWait.SpinUntil(() => backend.written?.Text == UiStrings.StoreTestWrittenText(), 1500), UiStrings.StoreTestWriteMessage());
        check(SpinWait.SpinUntil(() => service.Items.Any(item => item.Text == UiStrings.StoreTestWrittenText()), 1500), UiStrings.StoreTestWrittenListedMessage());
        // With Busy set, both reads and writes throw ExternalException, which the monitor is
        // expected to report through Error.
        backend.Busy = true;
        backend.sequence++;
        check(SpinWait.SpinUntil(() => service.Error.Length > 0, 1500), UiStrings.StoreTestErrorMessage());
        backend.Busy = false;
        // There is no sequence bump here, so the recovered text must arrive from the monitor
        // reading again after the failed attempt.
        backend.next = new ClipboardEntry(Guid.NewGuid(), UiStrings.StoreTestRecoveredText(), null);
        check(SpinWait.SpinUntil(() => service.Items.FirstOrDefault()?.Text == UiStrings.StoreTestRecoveredText(), 1500), UiStrings.StoreTestRecoverMessage());
        var image = BitmapSource.Create(1, 1, 96d, 96d, PixelFormats.Bgra32, null, new byte[] { 0, 0, 0, 255 }, 4);
        image.Freeze();
        backend.next = new ClipboardEntry(Guid.NewGuid(), UiStrings.StoreTestImageText(), image);
        backend.sequence++;
        // A fixed wait rather than a spin, because the check is that no image entry arrives while
        // text-only reading is on.
        Thread.Sleep(650);
        check(service.Items.All(item => item.Image == null), UiStrings.StoreTestTextOnlyMessage());
        service.SetTextOnlyAndLimit(false, 50);
        backend.sequence++;
        check(SpinWait.SpinUntil(() => service.Items.Any(item => item.Image != null), 1500), UiStrings.StoreTestImageMessage());
        // Turning text-only back on is expected to drop image entries already in the list.
        service.SetTextOnlyAndLimit(true, 25);
        check(SpinWait.SpinUntil(() => service.Items.All(item => item.Image == null), 1500), UiStrings.StoreTestImageTrimMessage());
        service.Clear();
        check(SpinWait.SpinUntil(() => service.Items.Length == 0, 1500), UiStrings.StoreTestClearMessage());
    }

    /// <summary>
    /// Fake clipboard whose fields the test sets; they are volatile because the test and the
    /// monitor access them at the same time.
    /// </summary>
    internal sealed class FakeBackend : IClipboardBackend
    {
        internal volatile uint sequence;
        internal volatile ClipboardEntry? next;
        internal volatile ClipboardEntry? written;
        internal bool Busy;

        public uint Sequence => sequence;

        public ClipboardEntry? ReadClipboard(bool textOnly)
        {
            if (Busy) throw new ExternalException();
            // Mirrors text-only filtering: when textOnly is set, an entry carrying an image reads
            // as null.
            return !textOnly || next?.Image == null ? next : null;
        }

        public void WriteClipboard(ClipboardEntry entry)
        {
            if (Busy) throw new ExternalException();
            written = entry;
            // A write counts as a clipboard change, so the monitor can list the entry it wrote.
            sequence++;
        }
    }
}
