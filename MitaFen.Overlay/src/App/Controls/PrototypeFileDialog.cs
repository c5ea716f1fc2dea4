using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace App.Controls;

/// <summary>
/// The file dialog of the pipe-session worker: an open dialog for an import, a save dialog for an
/// export, on a single-threaded apartment thread of its own. Cancelling the token closes the
/// dialog.
/// </summary>
internal static class PrototypeFileDialog
{
    private const uint CloseMessage = 0x0010;

    private delegate bool WindowVisitor(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, WindowVisitor visitor, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// The chosen path, or null when the user dismissed the dialog. A cancelled token throws
    /// OperationCanceledException.
    /// </summary>
    internal static Task<string?> ShowAsync(bool export, string name, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            var threadId = GetCurrentThreadId();
            // Closing every window of this thread dismisses the dialog, which then returns false.
            using var registration = ct.Register(() => EnumThreadWindows(threadId, (window, _) => PostMessage(window, CloseMessage, 0, 0), 0));
            try
            {
                FileDialog dialog = export ? new SaveFileDialog { OverwritePrompt = true } : new OpenFileDialog { CheckFileExists = true };
                dialog.Filter = "JSON (*" + Product.PrototypeExtension + ")|*" + Product.PrototypeExtension;
                dialog.DefaultExt = Product.PrototypeExtension;
                dialog.FileName = name;
                var chosen = dialog.ShowDialog() == true;
                if (ct.IsCancellationRequested) completion.SetCanceled(ct);
                else completion.SetResult(chosen ? dialog.FileName : null);
            }
            catch (Exception error)
            {
                completion.SetException(error);
            }
        }) { IsBackground = true, Name = "MitaFen file dialog" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
