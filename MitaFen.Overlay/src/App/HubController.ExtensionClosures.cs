/*
 * Nested helper classes of HubController that hold the inputs for extension operations and run
 * them. ExtensionCommandRunner.ExecuteAsync matches a command kind to one host.extensions call.
 * ManagementViewHandler does the same for management-view kinds and takes its kind and host from
 * its owner runner. The other classes project the snapshot's live extensions into workspace
 * contributions, read configuration files, and refresh tray menu text. Each class takes its inputs
 * through public fields that the caller fills before calling its method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace App;

internal sealed partial class HubController : IDisposable
{
    private sealed partial class ExtensionCommandRunner
    {
        /// <summary>
        /// Tests this.kind against a chain of UiStrings values in order, and the first match runs.
        /// Most branches await one extensions call, fall through to the shared log line, and return
        /// success with UiStrings.Bx() as both the payload and the error text. The copy branch
        /// returns early with its own payload instead.
        /// </summary>
        internal async Task<OperationResult> ExecuteAsync()
        {
            // Everything sits inside the try, so any failure is logged with kind, id, path and
            // message before it is rethrown. This includes an unmatched kind and the copy lookups.
            try
            {
                string b = this.kind;
                if (b == UiStrings.gf())
                {
                    await this.host.extensions.ImportAsync(this.request.Path, CancellationToken.None, this.request.ReplaceSource, this.request.ArchiveToLocal);
                }
                else if (b == UiStrings.HR())
                {
                    await this.host.extensions.RefreshSourcesAsync(CancellationToken.None);
                }
                else if (b == UiStrings.gg())
                {
                    await this.host.extensions.SetEnabledAsync(this.request.Id, this.request.Enabled, this.request.AllowCode, CancellationToken.None);
                }
                else if (b == UiStrings.hh())
                {
                    await this.host.extensions.CreateInstanceAsync(this.request.Id, this.request.Type, this.request.Name, CancellationToken.None);
                }
                else if (b == UiStrings.atj())
                {
                    // A non-empty request.Id must match at least one snapshot instance under
                    // MatchesInstanceAndExtension. An empty Id skips this check. Both predicates
                    // are built on first use and kept in fields, so later calls reuse the same
                    // delegate.
                    if (this.request.Id.Length > 0 && !Enumerable.Any<ExtensionInstance>(this.host.extensions.Snapshot.Management.Instances, this.matchesInstance ?? (this.matchesInstance = new Func<ExtensionInstance, bool>(this.MatchesInstanceAndExtension))))
                        throw new InvalidOperationException(UiStrings.Kb());
                    // SingleOrDefault throws if more than one instance matches MatchesInstance. If
                    // none matches, the same InvalidOperationException as the check above is
                    // raised.
                    ExtensionInstance instance1 = Enumerable.SingleOrDefault<ExtensionInstance>(this.host.extensions.Snapshot.Management.Instances, this.matchesInstanceId ?? (this.matchesInstanceId = new Func<ExtensionInstance, bool>(this.MatchesInstance))) ?? throw new InvalidOperationException(UiStrings.Kb());
                    // An empty request.Name makes the copy's name the source instance's name
                    // followed by the UiStrings.aOm() suffix. A non-empty name is used unchanged.
                    Guid newId = await this.host.extensions.CopyInstanceAsync(this.request.InstanceId, this.request.Name.Length > 0 ? this.request.Name : $"{instance1.Name}{UiStrings.aOm()}", CancellationToken.None);
                    this.host.LogDiagnostic($"{UiStrings.BAl()}{this.kind}{UiStrings.BAM()}{this.request.Id}{UiStrings.BAm()}{newId}");
                    // Returns before the shared log line, so a copy is logged only once, by the
                    // line above, which also records the new id. The payload is the new Guid
                    // wrapped in JsonEnvelope and serialized with ExtensionJson.Options.
                    return new OperationResult(true, JsonSerializer.Serialize(new JsonEnvelope<Guid>(newId), ExtensionJson.Options), UiStrings.Bx(), null);
                }
                else if (b == UiStrings.HG())
                {
                    await this.host.extensions.DeleteInstanceAsync(this.request.InstanceId, CancellationToken.None);
                }
                else if (b == UiStrings.aUg())
                {
                    await this.host.extensions.ApplyUpdateAsync(this.request.Id, CancellationToken.None);
                }
                else if (b == UiStrings.HE())
                {
                    await this.host.extensions.SetFeatureAsync(this.request.Id, this.request.Type, this.request.Enabled, CancellationToken.None);
                }
                else if (b == UiStrings.aUh())
                {
                    await this.host.extensions.SetCapabilityAsync(this.request.Id, this.request.Type, this.request.Enabled, CancellationToken.None);
                }
                else if (b == UiStrings.aUH())
                {
                    await this.host.extensions.UninstallAsync(this.request.Id, this.request.ClearData, CancellationToken.None, this.request.DeleteSource);
                }
                else if (b == UiStrings.aUI())
                {
                    // A null or empty Id is passed as null rather than as an empty string.
                    await this.host.extensions.SelectProviderAsync(this.request.Type, string.IsNullOrEmpty(this.request.Id) ? null : this.request.Id, CancellationToken.None);
                }
                else
                {
                    // Reached when kind matches none of the values above. The catch block below
                    // logs this error and rethrows it.
                    throw new InvalidOperationException(UiStrings.BAN());
                }
                this.host.LogDiagnostic($"{UiStrings.BAl()}{this.kind}{UiStrings.BAM()}{this.request.Id}{UiStrings.BAn()}{this.request.Path}{UiStrings.BAO()}{this.request.Enabled}");
                return new OperationResult(true, UiStrings.Bx(), UiStrings.Bx(), null);
            }
            catch (Exception ex)
            {
                this.host.LogDiagnostic($"{UiStrings.BAo()}{this.kind}{UiStrings.BAM()}{this.request.Id}{UiStrings.BAn()}{this.request.Path}{UiStrings.Iw()}{ex.Message}");
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }
    }

    /// <summary>
    /// Both fields must be set before ExecuteAsync runs. The kind, the host and its extensions come
    /// from owner.
    /// </summary>
    private sealed class ManagementViewHandler
    {
        public ViewRequest viewRequest;

        public ExtensionCommandRunner owner;

        internal async Task<OperationResult> ExecuteAsync()
        {
            // Every kind except the open kind is validated against the gI() surface first. The
            // view id is taken from Action when Action is present and from viewRequest.ViewId
            // otherwise. An unrecognised kind also passes through this validation before reaching
            // the final throw.
            if (this.owner.kind != UiStrings.gK())
                await this.owner.host.extensions.ValidateManagementSurfaceAsync(this.viewRequest.Id, this.viewRequest.Action?.ViewId ?? this.viewRequest.ViewId, UiStrings.gI(), CancellationToken.None);
            string text2 = this.owner.kind;
            if (text2 == UiStrings.gK())
            {
                // Opening skips the validation above and passes the same gI() surface together
                // with size, language and font scale. The returned page snapshot is serialized as
                // the payload.
                ManagementPageSnapshot opened = await this.owner.host.extensions.OpenManagementViewOnSurfaceAsync(this.viewRequest.Id, this.viewRequest.Page, this.viewRequest.InstanceId, UiStrings.gI(), this.viewRequest.Width, this.viewRequest.Height, this.viewRequest.Language, this.viewRequest.FontScale, CancellationToken.None);
                return new OperationResult(true, JsonSerializer.Serialize(opened, ExtensionJson.Options), UiStrings.Bx(), null);
            }
            if (text2 == UiStrings.gM())
            {
                // The four revision values go through to the update call. The refreshed snapshot
                // is serialized the same way as on open.
                ManagementPageSnapshot updated = await this.owner.host.extensions.UpdateManagementViewAsync(this.viewRequest.Id, this.viewRequest.ViewId, this.viewRequest.Width, this.viewRequest.Height, this.viewRequest.Language, this.viewRequest.FontScale, CancellationToken.None, this.viewRequest.ViewRevision, this.viewRequest.ActionRevision, this.viewRequest.ContextRevision, this.viewRequest.ConfigurationRevision);
                return new OperationResult(true, JsonSerializer.Serialize(updated, ExtensionJson.Options), UiStrings.Bx(), null);
            }
            if (text2 == UiStrings.aVC())
            {
                await this.owner.host.extensions.CloseManagementViewAsync(this.viewRequest.Id, this.viewRequest.ViewId, CancellationToken.None);
                return new OperationResult(true, UiStrings.Bx(), UiStrings.Bx(), null);
            }
            if (text2 == UiStrings.aVc())
            {
                // A null Action throws InvalidDataException before the invoke runs. Success
                // mirrors actionResult.Success, and a null Error becomes UiStrings.Bx().
                ActionResult actionResult = await this.owner.host.extensions.InvokeManagementAsync(this.viewRequest.Id, this.viewRequest.Action ?? throw new InvalidDataException(), CancellationToken.None);
                return new OperationResult(actionResult.Success, UiStrings.Bx(), actionResult.Error ?? UiStrings.Bx(), null);
            }
            throw new InvalidOperationException(UiStrings.BAP());
        }
    }

    private sealed class ConfigurationFileReader
    {
        public string path;

        /// <summary>
        /// A missing file yields UiStrings.Bx() rather than an exception. Errors raised by
        /// ReadAllText on a file that exists still propagate.
        /// </summary>
        internal string ReadFileText()
        {
            if (!File.Exists(this.path))
                return UiStrings.Bx();
            return File.ReadAllText(this.path);
        }

        /// <summary>
        /// ToArray forces the whole history to be read now, so later use does not enumerate
        /// ConfigurationHistory.Read again.
        /// </summary>
        internal ConfigurationRevision[] ReadHistory()
        {
            return Enumerable.ToArray<ConfigurationRevision>(ConfigurationHistory.Read(this.path));
        }

        /// <summary>
        /// Same existence check and read as ReadFileText, returning the same result for the same
        /// path.
        /// </summary>
        internal string ReadFileTextOrEmpty()
        {
            if (!File.Exists(this.path))
                return UiStrings.Bx();
            return File.ReadAllText(this.path);
        }
    }

    private sealed class TrayMenuUpdater
    {
        public ToolStripItem open;

        public ToolStripItem recover;

        public ToolStripItem quit;

        public ToolStripItem workspace;

        public ToolStripItem connection;

        public ToolStripItem compatibility;

        public HubController Host;

        /// <summary>
        /// Runs each time the menu opens, so the labels follow the current language and service
        /// status. Workspace and recover are enabled only while the service is connected.
        /// Compatibility is disabled while any of restarting, preparingUpdate or
        /// waitingForUpdateCommit is set.
        /// </summary>
        internal void OnMenuOpening(object _, CancelEventArgs __)
        {
            this.open.Text = Localizer.Translate(UiStrings.CH());
            this.recover.Text = Localizer.Translate(UiStrings.CI());
            this.quit.Text = Localizer.Translate(UiStrings.Cj());
            this.workspace.Text = Localizer.Translate(this.Host.service.Status.WorkspaceShown ? UiStrings.Fk() : UiStrings.Ch());
            this.workspace.Enabled = (this.recover.Enabled = this.Host.service.Status.Connected);
            this.connection.Text = Localizer.Translate(this.Host.service.Enabled ? UiStrings.Ci() : UiStrings.asE());
            this.compatibility.Text = Localizer.Translate(UiStrings.CJ());
            this.compatibility.Enabled = !this.Host.restarting && !this.Host.preparingUpdate && !this.Host.waitingForUpdateCommit;
        }
    }

    private sealed class ExtensionListRequestHolder
    {
        public ExtensionSnapshot snapshot;

        public CatalogRequestPayload read;

        public Func<ExtensionLive, bool> LiveFilter;

        /// <summary>
        /// Keeps only live extensions whose manifest id appears among the management packages, then
        /// flattens each kept extension's contributions into one array. For example, with live
        /// extensions A and B and only A listed in the packages, the workspace holds A's items
        /// only. Each call makes a fresh HostContext that carries the workspace into
        /// CollectContributions.
        /// </summary>
        internal ExtensionWorkspace Project(Workspace workspace)
        {
            HostContext context = new HostContext();
            context.Owner = this;
            context.Workspace = workspace;
            return new ExtensionWorkspace(context.Workspace.Id, context.Workspace.Name, Enumerable.ToArray<ContributionItem>(Enumerable.SelectMany<ExtensionLive, ContributionItem>(Enumerable.Where<ExtensionLive>(this.snapshot.Live, this.LiveFilter ?? (this.LiveFilter = new Func<ExtensionLive, bool>(this.HasMatchingPackage))), new Func<ExtensionLive, IEnumerable<ContributionItem>>(context.CollectContributions))));
        }

        /// <summary>
        /// Builds a new matcher for each live extension and reports whether any package status
        /// carries that extension's manifest id.
        /// </summary>
        internal bool HasMatchingPackage(ExtensionLive live)
        {
            ExtensionPackageMatcher matcher = new ExtensionPackageMatcher();
            matcher.Live = live;
            return Enumerable.Any<ExtensionStatus>(this.snapshot.Management.Packages, new Func<ExtensionStatus, bool>(matcher.MatchesLive));
        }
    }

    private sealed class HostContext
    {
        public Workspace Workspace;

        public ExtensionListRequestHolder Owner;

        /// <summary>
        /// All wrist pages map to items first, followed by only those actions that pass the cached
        /// HasToolbar filter. The item order therefore always puts wrist pages before actions.
        /// </summary>
        internal IEnumerable<ContributionItem> CollectContributions(ExtensionLive extension)
        {
            ContributionMapper mapper = new ContributionMapper();
            mapper.Context = this;
            mapper.Extension = extension;
            return Enumerable.Concat<ContributionItem>(Enumerable.Select<WristContribution, ContributionItem>(mapper.Extension.Package.Manifest.Contributes.WristPages, new Func<WristContribution, ContributionItem>(mapper.CreateWristItem)), Enumerable.Select<ActionContribution, ContributionItem>(Enumerable.Where<ActionContribution>(mapper.Extension.Package.Manifest.Contributes.Actions, DelegateCache.ToolbarVisibleFilter ?? (DelegateCache.ToolbarVisibleFilter = new Func<ActionContribution, bool>(DelegateCache.Instance.HasToolbar))), new Func<ActionContribution, ContributionItem>(mapper.CreateActionItem)));
        }
    }

    private sealed class ExtensionPackageMatcher
    {
        public ExtensionLive Live;

        internal bool MatchesLive(ExtensionStatus status)
        {
            // Compares with the string == operator, which is ordinal and case-sensitive.
            return status.Id == this.Live.Package.Manifest.Id;
        }
    }

    private sealed partial class ContributionMapper
    {
        /// <summary>
        /// CollectContributions sets both fields before the item-creating methods are used as
        /// Select callbacks.
        /// </summary>
        public ExtensionLive Extension;

        public HostContext Context;
    }
}
