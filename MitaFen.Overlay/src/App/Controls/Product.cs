using Localization;
using MitaFen.UpdateCore;

namespace App.Controls;

/// <summary>
/// Names and messages of the file bridge: an extension's import or export request is served by
/// this overlay image started as a non-elevated pipe-session worker, which shows the file dialog.
/// </summary>
internal static class Product
{
    internal const string PrototypeProvider = "file-prototype";
    internal const string PrototypeImport = "import";
    internal const string PrototypeExport = "export";
    internal const string PrototypeMod = "extension.json";
    internal const string PrototypeExtension = ".json";
    internal const string PrototypeNamePrefix = "MitaFen.FileBridge.";
    internal const string PrototypeTemporaryPrefix = ".mitafen-";
    internal const string TemporarySuffix = ".tmp";
    internal const string ExtensionPipeServer = ".";
    internal const string WorkerExecutable = UpdatePaths.MainExe;
    internal static string PrototypeHostArgument => UiStrings.PipeSessionCommand();
    internal const string PrototypeNotOverride = "The file request is not supported.";
    internal const string PrototypeTooLarge = "The file is larger than 64 KiB.";
    internal const string PrototypeExportMustBeJson = "The file must be a .json file.";
    internal const string ExtensionBridgeMismatch = "The file bridge was reached by another process.";
    internal const string ExtensionFrameTooLarge = "The file bridge message is too large.";
    internal const string ExtensionFrameEmpty = "The file bridge message is empty.";
}
