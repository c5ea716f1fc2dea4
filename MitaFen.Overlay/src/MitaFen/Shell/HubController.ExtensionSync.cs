/*
 * Connects the host's view panels to the extension runtime. It turns view-control capability
 * requests into panel operations. It builds per-view host state and window contexts from the
 * shared drag, resize and hand-binding fields. On each pass, SyncExtensions reads the latest
 * extension snapshot, clears caches when the workspace, language or structure revision changes,
 * marks widgets dirty when their painted state moves, drains finished extension calls, and starts
 * background icon loads. SyncExtensions serves queued view requests first and publishes views
 * last, so published views reflect everything reconciled in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using App.Host;
using Launcher;
using Device = Vortice.Direct3D11.ID3D11Device;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Quaternion = System.Numerics.Quaternion;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using W = System.Windows;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
	private CapabilityResult ApplyViewControl(string providerId, ViewControlRequest request)
	{
		// The default branch keeps this preset error, as does any guarded case whose `when`
		// condition fails, such as ViewsSet with a null Visible.
		var error = LocalizationManager.Current.ConnectionFailed;
		bool applied;
		switch (request.Operation)
		{
			case CapabilityNames.ViewsList: applied = TryShowPanel(providerId, out error); break;
			case CapabilityNames.ViewsSet when request.Visible != null: applied = TrySetPanelOpen(providerId, request.Visible.GetValueOrDefault(), out error); break;
			case CapabilityNames.ViewsResize: applied = TryResizePanel(providerId, request.Width, request.Height, request.Scale, false, out error); break;
			case CapabilityNames.ViewsCenter: applied = TryResizePanel(providerId, null, null, null, true, out error); break;
			case CapabilityNames.ViewsOpacity when request.Opacity != null: applied = TrySetPanelOpacity(providerId, request.Opacity.GetValueOrDefault(), out error); break;
			// The hand string becomes the index passed as the scale argument: Right gives 1 and
			// Left gives 0. ViewsUnalign below passes null instead.
			case CapabilityNames.ViewsAlign when request.Hand is CapabilityNames.Right or CapabilityNames.Left: applied = TrySetPanelScale(providerId, request.Hand == CapabilityNames.Right ? 1 : 0, out error); break;
			case CapabilityNames.ViewsUnalign: applied = TrySetPanelScale(providerId, null, out error); break;
			case CapabilityNames.ViewsPin: applied = TrySetPanelPinning(providerId, request.Pinned, request.AutoHide, request.AlwaysVisible, out error, request.RevealInView); break;
			default: applied = false; break;
		}
		// On success a true value is wrapped as the payload with no error. On failure the payload
		// is empty and the error from the chosen helper, or the preset one, is returned.
		return applied ? new(true, ExtensionJson.Value(new FailurePayload<bool>(true)), null) : new(false, ExtensionJson.Empty, error);
	}

	private ViewHostState BuildViewHostState(string id, WidgetView view)
	{
		// The dock normally comes from panelDocks. While this view is being dragged, the dock it
		// had before the drag is reported. During a live resize of this view, the resize's dock is
		// reported instead.
		var binding = FindHandPanel(id);
		var attachment = GetFollowTargetIndex(id);
		var dock = panelDocks.Links.GetValueOrDefault(id);
		if (dragHand >= 0 && dragKind == id) dock = dragDockBefore;
		else if (windowResize is WindowResizeState live && live.Key == id) dock = live.Dock;
		HostPose? pose = null;
		string presentation;
		// Placement precedence is hand binding first, then dock, then floating. Attachment 0 is
		// reported as wrist and any other index as hand.
		if (binding is not null)
		{
			presentation = attachment == 0 ? KeyboardPresentation.Wrist : KeyboardPresentation.Hand;
			// A stored mount for the target index is used when present. Otherwise the default hand
			// mount for that index is converted.
			pose = binding.Mounts.TryGetValue((FollowTarget)attachment, out var mounted) ? ToHostPose(mounted) : ToHostPose(ToPlacementPose(GetDefaultHandMount(attachment)));
		}
		else if (dock is not null) presentation = KeyboardPresentation.Dock;
		else
		{
			presentation = KeyboardPresentation.Floating;
			// A floating pose prefers the drag's original matrix, then the resize preview pose,
			// then the view's stored pose.
			var source = dragHand >= 0 && dragKind == id ? dragOriginal : windowResize is WindowResizeState preview && preview.Key == id ? preview.Pose : view.Pose;
			pose = MatrixToHostPose(source);
		}
		// The first matching condition wins. Any active drag or layout drag, even of another view,
		// puts every open, non-collapsed, non-idle-hidden view into TransformPreview before
		// dashboard or head checks apply.
		var state = !view.Open ? ViewPresentation.Hidden
			: binding?.Collapsed == true ? ViewPresentation.Collapsed
			: view.Idle.Hidden ? ViewPresentation.IdleHidden
			: dragHand >= 0 || layoutDragHand >= 0 || windowResize?.Key == id ? ViewPresentation.TransformPreview
			: dashboardVisible ? ViewPresentation.DashboardOccluded
			: input is not null && !input.HeadValid ? ViewPresentation.HeadInvalid
			: IsPanelInteractive(id) ? ExtensionContentReady ? ViewPresentation.ForegroundOpen : ViewPresentation.ExtensionDegraded
			: ViewPresentation.Full;
		var activeBinding = binding;
		// While this view is dragged, the drag scale replaces the stored scale, so the host sees
		// the preview size.
		var scale = dragHand >= 0 && dragKind == id ? windowDragScale : view.Scale;
		return new(view.Open, activeBinding?.Pinned ?? view.Pinned, activeBinding?.AutoHide ?? view.AutoHide, activeBinding?.Collapsed ?? false, activeBinding?.Opacity ?? view.Opacity, scale, floatingForeground == id || widgetScrollKey == id || extensionText?.Key == id, state)
		{
			AlwaysVisible = activeBinding?.AlwaysVisible ?? false,
			RevealInView = activeBinding?.RevealInView ?? false,
			Presentation = CreateViewPresentation(id),
			Placement = new(id, presentation, pose, dock?.Parent, dock?.Edge is { } edge ? edge.ToString().ToLowerInvariant() : null, dock?.Along)
			{
				// An explicit dock angle wins. Otherwise a bottom-edge dock tilts by the negative
				// keyboard tilt, and every other edge uses 0.
				DockAngleDegrees = dock is null ? null : dock.AngleDegrees ?? (dock.Edge == DockSide.Bottom ? -SharedOptions.KeyboardTiltDegrees : 0.0),
			},
		};
	}

	private static HostPose ToHostPose(PlacementPose pose) => new(pose.X, pose.Y, pose.Z, pose.Qx, pose.Qy, pose.Qz, pose.Qw);

	private static HostPose MatrixToHostPose(Matrix4x4 matrix)
	{
		var translation = matrix.Translation;
		// The rotation is read from the matrix's upper 3x3 part, and the translation from its last
		// row.
		var rotation = Quaternion.CreateFromRotationMatrix(matrix);
		return new(translation.X, translation.Y, translation.Z, rotation.X, rotation.Y, rotation.Z, rotation.W);
	}

	/// <summary>
	/// Content is not ready during any drag or layout drag. With input present, it is also not
	/// ready when every waitForRelease entry is pressed, which includes the empty case because All
	/// returns true on an empty sequence.
	/// </summary>
	private bool ExtensionContentReady => dragHand < 0 && layoutDragHand < 0 && (input is null || !waitForRelease.All(pressed => pressed));

	/// <summary>
	/// A view is paintable only when content is ready, it is not being resized, it is targeted, not
	/// idle-hidden, and interactive.
	/// </summary>
	private bool IsViewPaintable(string id, WidgetView view) =>
		ExtensionContentReady && windowResize?.Key != id && IsWidgetTargeted(view) && !view.Idle.Hidden && IsPanelInteractive(id);

	private ViewWindowContext BuildViewWindowContext(string id, WidgetView view)
	{
		var surface = GetContentRect(view);
		var attachment = ResolveVisibleTarget(id);
		// A view counts as visible on a target only if it is not hand-attached and resolves to a
		// non-empty target. The wrist target counts only in the compact hand workspace.
		var visibility = !IsPanelAttachedToHand(id) && attachment.Length > 0 && (attachment != KeyboardPresentation.Wrist || HandWorkspaceCompact);
		var hand = visibility ? GetFollowTargetIndex(attachment) : -1;
		var width = GetLayoutWidth(view);
		var height = GetWidgetHeight(view);
		var viewScale = view.Scale;
		// A live resize overrides the layout size, and a drag preview canvas is used only when no
		// resize is active.
		if (windowResize is WindowResizeState resize && resize.Key == id)
		{
			width = resize.Width;
			height = resize.Height;
		}
		else if (dragHand >= 0 && dragKind == id && windowDragCanvas is WidgetLayoutSize previewSize)
		{
			width = previewSize.Width;
			height = previewSize.Height;
			viewScale = windowDragScale;
		}
		var handBinding = FindHandPanel(id);
		// The world size is layout size times panel scale times view scale. For example, an
		// unbound panel of width 400 at view scale 1 gives 400 × 0.0011607142857142858 ≈ 0.464
		// before RoundLayout.
		var worldScale = (handBinding is not null ? ResolvePanelScale(id, view, handBinding) : 0.0011607142857142858) * viewScale;
		// Hand index 0 reports Left, a positive index reports Right, and -1 reports no hand.
		return new(visibility ? KeyboardPresentation.Hand : WristHostModes.OnWrist, hand < 0 ? null : hand == 0 ? CapabilityNames.Left : CapabilityNames.Right,
			surface.Width, surface.Height, IsViewPaintable(id, view), RoundLayout(width * worldScale), RoundLayout(height * worldScale));
	}

	private ViewWindowContext BuildWristViewContext(string? pageId = null, bool preferTransition = false)
	{
		// During a wrist drag the drag scale is clamped to the range 0.3 to 1.5. Otherwise the
		// saved wrist layout scale applies.
		var scale = dragHand >= 0 && dragKind == WristKey ? Math.Clamp(wristDragScale, 0.3, 1.5) : WristLayoutScale;
		var gridColumns = ComputeUiWidth(scale);
		// A transition uses the fixed strip height. Otherwise the detail height of the given page,
		// or the current page, is used.
		var height = preferTransition ? WristStripHeight : GetDetailHeight(pageId ?? WristPages[WristPageIndex].Id);
		var surface = (FlatWristPresentation ? 0.26 : 0.26f) * scale * 0.48 / gridColumns;
		// The wrist is paintable only outside transitions, once shown, with the relevant detail
		// open and content ready.
		return new(WristKey, Project.Wrist.RightHand ? CapabilityNames.Right : CapabilityNames.Left,
			WristInformationWidth, height, !preferTransition && wasWristShown && (pageId is null ? wristDetailOpen : IsPageDetailOpen(pageId)) && ExtensionContentReady, RoundLayout((gridColumns - HelpGap) * surface), RoundLayout(height * surface));
	}

	private string ExtensionLanguage => LocalizationManager.Current.Culture.Name;

	/// <summary>
	/// Contributions without an instance type share the provider's Guid. Others get a Guid built
	/// from a SHA-256 hash of the provider's "D" string, a newline and the contribution id. The
	/// same pair therefore always maps to the same Guid.
	/// </summary>
	private static Guid ComputeWidgetInstanceId(Guid provider, WidgetContribution contribution) => contribution.InstanceTypeId is null ? provider
		: new(SHA256.HashData(Encoding.UTF8.GetBytes(provider.ToString("D") + '\n' + contribution.Id)).AsSpan(0, HelpGap));

	/// <summary>
	/// Yields one definition for each widget contribution of each live extension behind each
	/// managed instance.
	/// </summary>
	private IEnumerable<WidgetDefinition> EnumerateWidgetDefinitions() =>
		from extension in extensionSnapshot.Management.Instances
		from live in LiveExtensionsFor(extension)
		let widgets = live.Package.Manifest.Contributes.Widgets
		from contribution in widgets
		select BuildWidgetDefinition(extension, live, contribution);

	/// <summary>
	/// Returns null when no view matches, because the default KeyValuePair has a null key.
	/// </summary>
	private string? FindWidgetViewKey(Guid instance, string? definitionId = null) => widgetViews.FirstOrDefault(pair => pair.Value.Definition.ExtensionInstanceId == instance && (definitionId is null || pair.Value.Definition.ExtensionViewId == definitionId)).Key;

	private bool IsWidgetAvailable(WidgetDefinition definition)
	{
		// Only the Widget kind is checked. Other kinds always count as available.
		if (definition.Kind != ExtensionRoles.Widget) return true;
		var extension = extensionSnapshot.Management.Instances.FirstOrDefault(value => value.Id == definition.ExtensionInstanceId);
		var live = extensionSnapshot.Live.FirstOrDefault(value => value.Package.Manifest.Id == extension?.ExtensionId);
		var viewId = definition.ExtensionViewId ?? extension?.TypeId;
		// The view id falls back to the instance's type id. The extension must be Open, Ready or
		// Responsive and have Surface enabled for that id.
		var active = live is not null && viewId is not null && (live.State == ExtensionStates.Open || live.State == ExtensionStates.Ready || live.State == ExtensionStates.Responsive);
		return active && live!.Enabled(CapabilityNames.Surface, viewId!);
	}

	private WidgetSize? ResolveWidgetSize(Guid id)
	{
		var definition = widgetViews.GetValueOrDefault(WidgetKeyPrefix + id)?.Definition;
		var extension = extensionSnapshot.Management.Instances.FirstOrDefault(value => value.Id == id);
		var live = extensionSnapshot.Live.FirstOrDefault(value => value.Package.Manifest.Id == extension?.ExtensionId);
		if (live is null) return null;
		// Returns null when the extension is not live or no contribution matches the definition's
		// view id.
		return live.Package.Manifest.Contributes.Widgets.FirstOrDefault(value => value.Id == definition?.ExtensionViewId)?.Size;
	}

	private void SyncExtensions()
	{
		if (extensions is null) return;
		ServeViewRequests();
		// A workspace switch drops the hidden-view set, zeroes nextAccessories and flags the
		// widget menu for rebuild.
		if (extensionWorkspace != Active.Id)
		{
			extensionHiddenViews.Clear();
			extensionWorkspace = Active.Id;
			nextAccessories = 0;
			widgetMenuDirty = true;
		}
		// A culture change discards cached wrist pages, so they are rebuilt with localized text.
		if (extensionLanguage != ExtensionLanguage)
		{
			extensionLanguage = ExtensionLanguage;
			wristPages = null;
			widgetMenuDirty = true;
			nextUi = nextAccessories = 0;
		}
		var snapshot = extensions.Snapshot;
		if (snapshot.Revision != synchronizedExtensionRevision)
		{
			var structureChanged = snapshot.StructureRevision != synchronizedExtensionStructureRevision;
			// The selected page id is captured before wristPages is cleared, so the index can be
			// recovered afterwards.
			var selectedPage = wristPages is null ? null : WristPages[Math.Clamp(WristPageIndex, 0, WristPages.Length - 1)].Id;
			extensionSnapshot = snapshot;
			if (synchronizedKeyboardDefinitionKey != KeyboardDefinitionKey) ResetKeyboardState();
			synchronizedKeyboardDefinitionKey = KeyboardDefinitionKey;
			if (structureChanged) cachedKeyboardState = ContentState.Loading;
			// This key combines each live package's hash, state and icon references. Any change
			// makes RefreshExtensionIcons start a fresh load.
			desiredExtensionIconKey = string.Join('\n', snapshot.Live.Select(live => live.Package.Hash + ":" + live.State + ":" + string.Join('\0', live.Package.Manifest.Contributes.Actions.Select(setting => setting.Icon)) + ':' + string.Join('\0', live.Package.Manifest.Contributes.Widgets.Select(widget => widget.Icon))));
			if (structureChanged)
			{
				wristPages = null;
				// The index is restored by id. If the page vanished, FindIndex returns -1 and Max
				// turns it into 0. With no prior pages the index is -1.
				wristPageIndex = selectedPage is null ? -1 : Math.Max(0, Array.FindIndex(WristPages, page => page.Id == selectedPage));
				ResetPanelState();
				nextAccessories = 0;
				widgetMenuDirty = true;
			}
			foreach (var pair in widgetViews.Where(pair => pair.Value.Definition.Kind == ExtensionRoles.Widget))
			{
				// An unavailable widget has its drag finished, its press released and its surface
				// hidden and made non-interactive. It still goes through the paint check below.
				if (!IsWidgetAvailable(pair.Value.Definition))
				{
					if (dragHand >= 0 && dragKind == pair.Key) FinishDrag();
					if (widgetScrollKey == pair.Key) ReleasePress(true);
					if (pair.Value.Surface is { } idle)
					{
						idle.SetVisible(false);
						idle.Interactive = false;
					}
				}
				var instance = pair.Value.Definition.Id;
				var (candidate, _, snapshotView) = ResolveRuntime(pair.Value.Definition.ExtensionInstanceId ?? instance, CapabilityNames.Surface, pair.Value.Definition.ExtensionViewId);
				var content = candidate is null ? null : candidate.Contexts.FirstOrDefault(value => value.InstanceId == (pair.Value.Definition.ExtensionInstanceId ?? instance) && PackageContextMatch(value, pair.Value.Definition.ExtensionViewId));
				// The frame is disposed at the end of each iteration, because only its frame id is
				// kept.
				using var frame = content is null || candidate is null ? null : extensions.GetSurfaceFrame(candidate.Package.Manifest.Id, content.ViewId, candidate.Activation, content.ContextRevision, false);
				// Missing parts become zeros. If any part changes, such as a new frame id of 7
				// replacing 6, or the structure changes, the widget is redrawn.
				var painted = (candidate?.Activation ?? Guid.Empty, snapshotView?.Revision ?? 0L, content?.ContextRevision ?? 0L, frame?.Header.FrameId ?? 0L);
				if (!extensionPainted.TryGetValue(instance, out var previous) || previous != painted || structureChanged)
				{
					extensionPainted[instance] = painted;
					pair.Value.Dirty = true;
				}
			}
			nextUi = nextAccessories = 0;
			synchronizedExtensionRevision = snapshot.Revision;
			synchronizedExtensionStructureRevision = snapshot.StructureRevision;
		}
		RefreshExtensionIcons(snapshot);
		// ToArray copies the completed calls, because the loop removes them from extensionCalls.
		foreach (var call in extensionCalls.Where(value => value.Call.IsCompleted).ToArray())
		{
			extensionCalls.Remove(call);
			// The acknowledgement is always removed, but it runs only when the call completed
			// successfully and its result reports Success.
			if (extensionAcknowledgements.Remove(call.Call, out var acknowledgement) && call.Call.IsCompletedSuccessfully && call.Call.Result.Success) acknowledgement();
			// A faulted or cancelled call reports its base exception message or ConnectionFailed.
			// A failed result reports its error or ExtensionFailed. Otherwise the call reports
			// Ready.
			var feedback = !call.Call.IsCompletedSuccessfully ? call.Call.Exception?.GetBaseException().Message ?? LocalizationManager.Current.ConnectionFailed
				: !call.Call.Result.Success ? call.Call.Result.Error ?? LocalizationManager.Current.ExtensionFailed : LocalizationManager.Ready;
			// Feedback reaches widgets only while the call's workspace is still the active one.
			if (Active.Id == call.Item) foreach (var widget in widgetViews.Values.Where(item => item.Definition.ExtensionInstanceId == call.Window)) { widget.Feedback = feedback; widget.Dirty = true; }
			if (feedback.Length > 0) log("Extension: " + feedback);
		}
		// A deferred drag action waits until no extension calls are outstanding, then runs once.
		if (extensionCalls.Count == 0 && pendingExtensionDragAction is { } deferredDrag) { pendingExtensionDragAction = null; deferredDrag(); }
		ProcessPendingCreations();
		ReconcileBuiltinCreation();
		UpdateSettingsView();
		var currentText = extensionText;
		if (currentText is not null)
		{
			var context = currentText.Context;
			if (context is not null)
			{
				var live = snapshot.Live.SelectMany(item => item.Contexts).FirstOrDefault(current => current.ViewId == context.ViewId);
				// The text edit ends when its context is gone, was reactivated or revised, or is
				// no longer interactive.
				if (live is not { } || live.ActivationId != context.ActivationId || live.ContextRevision != context.ContextRevision || !IsContextInteractive(live)) EndTextEdit(false, false);
			}
		}
		ValidateTextEditTarget();
		PruneInactiveViews();
		DispatchQueuedResults();
		PublishExtensionViews(snapshot);
	}

	private void RefreshExtensionIcons(ExtensionSnapshot snapshot)
	{
		// A finished load is adopted only if its key still matches the desired key. A failed or
		// cancelled load leaves the previous icons in place.
		if (extensionIconLoad is { IsCompleted: true } load)
		{
			extensionIconLoad = null;
			if (load.IsCompletedSuccessfully)
			{
				if (extensionIconLoadKey == desiredExtensionIconKey) { extensionIcons = load.Result; nextAccessories = 0; }
			}
#pragma warning disable ERP022 // Cancellation or another icon error keeps the previous visual snapshot.
			else _ = load.Exception;
#pragma warning restore ERP022
		}
		// Only one load runs at a time. A new load starts after the current one is harvested and
		// only when the key has changed.
		if (extensionIconLoad is not null || extensionIconKey == desiredExtensionIconKey) return;
		// Both keys are set before the task starts, so the same key is not queued again while it
		// loads.
		extensionIconKey = extensionIconLoadKey = desiredExtensionIconKey;
		// The package list is materialized on the calling thread before the background task reads
		// it.
		var packages = snapshot.Live.Select(live => live.Package).ToArray();
		extensionIconLoad = Task.Run(() =>
		{
			var icons = new Dictionary<string, BitmapSource>();
			foreach (var package in packages)
			{
				var settings = package.Manifest.Contributes.Actions.Select(setting => setting.Icon);
				// Only action icons and StartMenu widget icons are loaded.
				var widgets = package.Manifest.Contributes.Widgets.Where(definition => definition.Id == ExtensionRoles.StartMenu).Select(definition => definition.Icon);
				foreach (var reference in settings.Concat(widgets))
					if (!string.IsNullOrWhiteSpace(reference) && !icons.ContainsKey(package.Hash + Localization.UiStrings.jr() + reference))
					{
						// An icon that fails to load is skipped, except for exceptions where
						// ExtensionExceptionPolicy.CaseNotHandled returns true. Those are not
						// caught and fault the task.
						try { if (ExtensionIconUiImage.Load(package, reference) is { } image) icons[package.Hash + Localization.UiStrings.jr() + reference] = image; }
						catch (Exception exception) when (!ExtensionExceptionPolicy.CaseNotHandled(exception)) { }
					}
			}
			return icons;
		});
	}
}
