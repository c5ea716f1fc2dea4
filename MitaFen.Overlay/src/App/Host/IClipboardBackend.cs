namespace App.Host;

/// <summary>
/// The clipboard that ClipboardMonitor polls: Sequence changes on every update, ReadClipboard
/// returns null when there is nothing to keep.
/// </summary>
internal interface IClipboardBackend
{
    uint Sequence { get; }

    ClipboardEntry ReadClipboard(bool textOnly);

    void WriteClipboard(ClipboardEntry entry);
}
