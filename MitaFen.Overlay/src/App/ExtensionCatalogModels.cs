using System;
using System.Threading;
using App.Controls;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace App
{
    /// <summary>
    /// The extension catalog reply. Workspaces is filled only by the host's catalog request.
    /// </summary>
    internal sealed record CatalogModel(ExtensionManagementSnapshot Catalog, WorkspaceLayout? Menu)
    {
        public ExtensionWorkspace[] Workspaces { get; init; } = [];
    }

    internal sealed record CatalogRequestPayload(string Language);

    /// <summary>
    /// One extension command. Fields a command does not use are sent empty.
    /// </summary>
    internal sealed record ExtensionRequestPayload(
        string Id,
        string Path,
        string Type,
        string Name,
        bool Enabled,
        bool AllowCode,
        Guid InstanceId = default)
    {
        public bool ReplaceSource { get; init; }
        public bool ArchiveToLocal { get; init; }
        public bool ClearData { get; init; }
        public bool DeleteSource { get; init; }
    }

    internal sealed record ExtensionWorkspace(Guid Id, string Name, ContributionItem[] Entries);

    /// <summary>
    /// A wrist page or toolbar action of one extension in one workspace. Selected is the bound
    /// instance when exactly one binding exists; SelectedCount counts the bindings.
    /// </summary>
    internal sealed record ContributionItem(
        string ExtensionId,
        string Kind,
        string Id,
        string Title,
        string? TypeId,
        Guid? Selected,
        int SelectedCount);

    /// <summary>
    /// One extension view surface at one context revision; Frame is the frame the input refers to.
    /// </summary>
    internal sealed record ExtensionViewTarget(string Extension, Guid View, Guid Activation, long Context, long Frame)
    {
        private static long sequence;

        /// <summary>
        /// Sequence numbers increase across all targets, so later input always sorts after earlier
        /// input.
        /// </summary>
        internal SurfaceInputEvent CreateInput(int pointer, string kind, double x, double y, double deltaX, double deltaY, string? text, string? key, int selectionStart, int selectionLength) =>
            new(View, Activation, Context, Frame, Interlocked.Increment(ref sequence), pointer, kind, x, y, deltaX, deltaY, text, key, selectionStart, selectionLength);

        /// <summary>
        /// The frame is not compared, so input for a newer frame of the same view still matches.
        /// </summary>
        internal bool Matches(SurfaceInputEvent input) =>
            input.ViewId == View && input.ActivationId == Activation && input.ContextRevision == Context;

        internal bool Matches(ExtensionViewTarget other) =>
            other.View == View && other.Activation == Activation && other.Context == Context;
    }
}
