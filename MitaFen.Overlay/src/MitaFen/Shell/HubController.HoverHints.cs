/*
 * Computes the hover hint for the settings panel, animates stage window rectangles after a
 * snapshot, reports whether any part of the interface is still animating, and renders the
 * on-screen keyboard in the background. HoverHint finds the settings hit region under hoverUv and
 * maps its label to hint text, checking pending confirmations first. SnapshotStageMotion records
 * the rectangles that windows start from, and StageRectFor blends each one toward its display
 * rectangle for 220 FrameTime units. RefreshKeyboardRaster starts a render job and
 * CommitKeyboardRaster publishes its result only if KeyboardContextKey has not changed in the
 * meantime. DisposeKeyboardRaster passes any unfinished job to a continuation so that its result
 * is still handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using Launcher;
using Localization;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
	/// <summary>
	/// Only the settings surface has hints; every other hoverKind gets the UiStrings.Bx() fallback.
	/// The checks run in order and the first match wins, so the pending-confirmation and
	/// locked-window cases override the generic hint for the same label.
	/// </summary>
	private string HoverHint()
	{
		if (hoverKind != UiStrings.SettingsWindow())
		{
			return UiStrings.Bx();
		}
		// FindHitAt returns null when nothing lies under the pointer, so the null-conditional
		// label comparisons below then fail and the code falls through to the null label check.
		HitRegion? hit = HudPainter.FindHitAt(settingsHits, hoverUv.X, hoverUv.Y, SettingsWidth, SettingsHeight);
		if (restoreBackupPending && hit?.Label == UiStrings.vU())
		{
			return UiStrings.aLv();
		}
		// Applies only when the workspace waiting for removal is the active one; a pending removal
		// of some other workspace keeps the normal hint.
		if (removeWorkspacePending == Active.Id && hit?.Label == UiStrings.Uh())
		{
			return UiStrings.aLW();
		}
		if (removePending.HasValue && hit?.Label == UiStrings.aLw())
		{
			return UiStrings.aLX();
		}
		// A locked selected window gets its own hint when its name is hovered. Other windows'
		// names match nothing below and get the fallback.
		if (hit != null && selected != null && selected.Locked && hit.Label == selected.Name)
		{
			return UiStrings.aLx();
		}
		// This label is compared with its localized lookup, not with the raw UiStrings value the
		// other checks use, and the hint is localized in the same way.
		if (hit?.Label == LocalizationManager.Lookup(UiStrings.aLY()))
		{
			return LocalizationManager.Lookup(UiStrings.aLy());
		}
		string? label = hit?.Label;
		if (label == null)
		{
			return UiStrings.Bx();
		}
		// Is returns true when label equals any of the given texts. Array.IndexOf compares strings
		// by ordinal equality.
		bool Is(params string[] texts) => Array.IndexOf(texts, label) >= 0;

		if (Is(UiStrings.ait(), UiStrings.alO())) return UiStrings.aMQ();
		if (Is(UiStrings.alo())) return UiStrings.aMq();
		if (Is(UiStrings.alT(), UiStrings.alt(), UiStrings.alU(), UiStrings.alu())) return ComponentCategory == 4 ? UiStrings.aMR() : UiStrings.Bx();
		if (Is(UiStrings.aLZ())) return UiStrings.aMr();
		if (Is(UiStrings.aLz())) return UiStrings.aMS();
		if (Is(UiStrings.alA())) return UiStrings.aMs();
		if (Is(UiStrings.ala())) return UiStrings.aMT();
		if (Is(UiStrings.aMB())) return UiStrings.aMt();
		if (Is(UiStrings.alP())) return UiStrings.aMU();
		if (Is(UiStrings.aMb())) return UiStrings.aMu();
		if (Is(UiStrings.aMC())) return UiStrings.aMV();
		if (Is(UiStrings.alp())) return UiStrings.aMv();
		if (Is(UiStrings.alV())) return page is 0 or 1 ? UiStrings.aMW() : UiStrings.Bx();
		if (Is(UiStrings.alB(), UiStrings.CI())) return UiStrings.aMw();
		if (Is(UiStrings.vr(), UiStrings.alQ())) return UiStrings.aMX();
		if (Is(UiStrings.alb(), UiStrings.vS())) return UiStrings.aMx();
		if (Is(UiStrings.alv()))
		{
			HubWindow? window = selected;
			// With no window selected this returns aMY. It returns aMy only when the selected
			// window has no source with a frame or has a recorded capture failure for its
			// SourceId.
			return window != null && (FindSourceWithFrame(window) == null || captureFailures.ContainsKey(window.SourceId)) ? UiStrings.aMy() : UiStrings.aMY();
		}
		if (Is(UiStrings.du(), UiStrings.vw(), UiStrings.vX())) return UiStrings.aMZ();
		if (Is(UiStrings.Gm())) return UiStrings.aMz();
		if (Is(UiStrings.aIp())) return UiStrings.amA();
		if (Is(UiStrings.alq())) return UiStrings.ama();
		if (Is(UiStrings.alR())) return UiStrings.amB();
		// These are the literal minus and plus labels, and they are hinted only on pages 0 and 1.
		if (label == "−") return page is 0 or 1 ? UiStrings.amb() : UiStrings.Bx();
		if (label == "+") return page is 0 or 1 ? UiStrings.amC() : UiStrings.Bx();
		if (Is(UiStrings.dU())) return UiStrings.amc();
		if (Is(UiStrings.dV())) return UiStrings.amD();
		if (Is(UiStrings.aMg())) return UiStrings.amd();
		if (Is(UiStrings.alr(), UiStrings.aMi())) return UiStrings.amE();
		if (Is(UiStrings.aMc())) return UiStrings.ame();
		if (Is(UiStrings.akL())) return UiStrings.amF();
		if (Is(UiStrings.aMH())) return UiStrings.amf();
		if (Is(UiStrings.Xw())) return UiStrings.amG();
		if (Is(UiStrings.aMD())) return UiStrings.amg();
		if (Is(UiStrings.aMK())) return UiStrings.amH();
		if (Is(UiStrings.alC(), UiStrings.aMk())) return UiStrings.amh();
		if (Is(UiStrings.alS(), UiStrings.aMd())) return UiStrings.amI();
		if (Is(UiStrings.ih())) return ComponentCategory == 0 ? UiStrings.ami() : UiStrings.Bx();
		if (Is(UiStrings.Ug(), UiStrings.aML())) return UiStrings.amJ();
		if (Is(UiStrings.alW(), UiStrings.aMN(), UiStrings.aMn(), UiStrings.aMO())) return UiStrings.amj();
		if (Is(UiStrings.akr())) return ComponentCategory == 2 ? UiStrings.amk() : UiStrings.amK();
		if (Is(UiStrings.akS())) return ComponentCategory == 2 ? UiStrings.aml() : UiStrings.amL();
		if (Is(UiStrings.akt())) return UiStrings.amM();
		if (Is(UiStrings.alx())) return ComponentCategory == 0 ? UiStrings.amm() : UiStrings.Bx();
		if (Is(UiStrings.alc())) return ComponentCategory == 0 ? UiStrings.amN() : UiStrings.Bx();
		if (Is(UiStrings.ald())) return ComponentCategory == 0 ? UiStrings.amn() : UiStrings.Bx();
		if (Is(UiStrings.alF())) return ComponentCategory == 0 ? UiStrings.amO() : UiStrings.Bx();
		if (Is(UiStrings.akv())) return UiStrings.amo();
		if (Is(UiStrings.akV())) return UiStrings.amP();
		if (Is(UiStrings.alf())) return UiStrings.amp();
		if (Is(UiStrings.alG())) return UiStrings.amQ();
		if (Is(UiStrings.alh())) return UiStrings.amq();
		if (Is(UiStrings.vs())) return ComponentCategory == 0 ? UiStrings.amR() : UiStrings.Bx();
		if (Is(UiStrings.alY())) return ComponentCategory == 0 ? UiStrings.amr() : UiStrings.Bx();
		if (Is(UiStrings.aly())) return UiStrings.amS();
		if (Is(UiStrings.alZ())) return UiStrings.ams();
		if (Is(UiStrings.alz())) return UiStrings.amT();
		if (Is(UiStrings.XT())) return UiStrings.amt();
		if (Is(UiStrings.Xt())) return UiStrings.amU();
		if (Is(UiStrings.XU())) return UiStrings.amu();
		if (Is(UiStrings.alI())) return UiStrings.amV();
		if (Is(UiStrings.aMh())) return UiStrings.amv();
		if (Is(UiStrings.ali())) return UiStrings.amW();
		if (Is(UiStrings.aME())) return UiStrings.amw();
		if (Is(UiStrings.alJ())) return UiStrings.amX();
		if (Is(UiStrings.aMl())) return UiStrings.amx();
		if (Is(UiStrings.alj())) return UiStrings.amY();
		if (Is(UiStrings.aMe())) return UiStrings.amy();
		if (Is(UiStrings.aMJ(), UiStrings.aMo(), UiStrings.aMP())) return UiStrings.amZ();
		if (Is(UiStrings.aMA())) return UiStrings.amz();
		if (Is(UiStrings.aMa())) return UiStrings.aNA();
		if (Is(UiStrings.aMF())) return UiStrings.aNa();
		if (Is(UiStrings.alg(), UiStrings.alK())) return UiStrings.aNB();
		if (Is(UiStrings.aMM())) return UiStrings.aNb();
		if (Is(UiStrings.alH(), UiStrings.alk())) return UiStrings.aNC();
		if (Is(UiStrings.alE())) return UiStrings.aNc();
		if (Is(UiStrings.aMp())) return UiStrings.aND();
		if (Is(UiStrings.aMI())) return UiStrings.aNd();
		if (Is(UiStrings.alL())) return UiStrings.aNE();
		if (Is(UiStrings.aMm())) return UiStrings.aNe();
		if (Is(UiStrings.alD(), UiStrings.all(), UiStrings.alM())) return UiStrings.aNF();
		if (Is(UiStrings.aMj())) return UiStrings.aNf();
		if (Is(UiStrings.aMf())) return UiStrings.aNG();
		if (Is(UiStrings.akQ())) return UiStrings.aNg();
		if (Is(UiStrings.aMG())) return UiStrings.aNH();
		if (Is(UiStrings.als())) return UiStrings.aNh();
		if (Is(UiStrings.alm())) return UiStrings.aNI();
		if (Is(UiStrings.alN())) return UiStrings.aNi();
		if (Is(UiStrings.ale())) return UiStrings.aNJ();
		if (Is(UiStrings.aln())) return UiStrings.aNj();
		if (Is(UiStrings.alw())) return ComponentCategory == 0 ? UiStrings.aNK() : UiStrings.Bx();
		if (Is(UiStrings.alX())) return ComponentCategory == 0 ? UiStrings.aNk() : UiStrings.Bx();
		return UiStrings.Bx();
	}

	/// <summary>
	/// Returns the elapsed fraction of SettingsSwitchDuration, clamped to [0, 1]. For example, with
	/// a duration of 200 and 50 elapsed it returns 0.25. With reduced motion it returns 1 at once.
	/// </summary>
	private double SwitchProgress(double since)
	{
		if (!ReducedMotion)
		{
			return Math.Clamp((FrameTime - since) / SettingsSwitchDuration, 0d, 1d);
		}
		return 1d;
	}

	/// <summary>
	/// True for 220 FrameTime units after SnapshotStageMotion on the current workspace, provided at
	/// least one visible window was recorded. Switching workspace ends the motion at once.
	/// </summary>
	private bool StageMoving => !ReducedMotion && stageMotionWorkspace == Active.Id && FrameTime - stageMotionAt < 220d && stageMotionFrom.Count > 0;

	private void SnapshotStageMotion()
	{
		// The rectangles are gathered before the dictionary is cleared because StageRectFor reads
		// stageMotionFrom. A snapshot taken mid-motion therefore starts from the positions windows
		// currently show, so they do not jump.
		Dictionary<Guid, Rect> rects = Active.Windows.Where(window => window.Visible).ToDictionary(window => window.Id, window => StageRectFor(window));
		stageMotionFrom.Clear();
		foreach (KeyValuePair<Guid, Rect> entry in rects)
		{
			stageMotionFrom[entry.Key] = entry.Value;
		}
		stageMotionWorkspace = Active.Id;
		stageMotionAt = FrameTime;
	}

	private Rect StageRectFor(HubWindow window)
	{
		Rect target = GetWindowDisplayRect(window);
		// Windows missing from the snapshot, such as ones that became visible later, go straight
		// to their target.
		if (!StageMoving || !stageMotionFrom.TryGetValue(window.Id, out Rect from))
		{
			return target;
		}
		// StageMoving keeps the elapsed time below 220, so progress stays under 1. For example,
		// 110 elapsed gives 0.5 before easing.
		return LerpRect(from, target, (FrameTime - stageMotionAt) / 220d);
	}

	private static Rect LerpRect(Rect from, Rect to, double progress)
	{
		// All four components move by the same eased fraction, so position and size change in
		// step.
		double eased = ValueAnimator.Ease(progress);
		return new Rect(from.X + (to.X - from.X) * eased, from.Y + (to.Y - from.Y) * eased, from.Width + (to.Width - from.Width) * eased, from.Height + (to.Height - from.Height) * eased);
	}

	/// <summary>
	/// True while an outstanding raster job belongs to the open settings, source picker or
	/// keyboard, while the clock, controls or keyboard are still in motion, or while a hand index
	/// for panning or scrolling is non-negative.
	/// </summary>
	private bool UiMoving
	{
		get
		{
			if (settingsOpen && settingsRasterJob != null)
			{
				return true;
			}
			if (sourcePicker != UiStrings.Bx() && sourceRasterJob != null)
			{
				return true;
			}
			if (clockMotion.Progress(FrameTime) < 1d || ControlsMoving)
			{
				return true;
			}
			if (keyboardOpen && (!cachedKeyboardMotionComplete || keyboardRasterJob != null))
			{
				return true;
			}
			return settingsPanHand >= 0 || sourceScrollHand >= 0;
		}
	}

	/// <summary>
	/// Reduced motion turns this off entirely. Otherwise it stays true until interfaceMotion.Until,
	/// for SettingsSwitchDuration after a settings page or navigation change, and for 140 units
	/// after a workspace selection.
	/// </summary>
	private bool ControlsMoving
	{
		get
		{
			if (ReducedMotion)
			{
				return false;
			}
			if (FrameTime < interfaceMotion.Until)
			{
				return true;
			}
			if (settingsOpen && (FrameTime - pageChanged < SettingsSwitchDuration || FrameTime - settingsNavigationChanged < SettingsSwitchDuration))
			{
				return true;
			}
			return FrameTime - workspaceSelectChanged < 140d;
		}
	}

	/// <summary>
	/// Joins every input the keyboard rendering is compared on, so a change in any of them yields a
	/// different key and marks earlier raster output as stale.
	/// </summary>
	private string KeyboardContextKey()
	{
		string separator = UiStrings.jr();
		return $"{KeyboardDefinitionKey}{separator}{keyboardLayoutMenu}{separator}{LocalizationManager.Current.Revision}{separator}{Project.InterfaceFontScale}{separator}{LocalTextEditing}{separator}{ShowKeyboardVoice}";
	}

	/// <summary>
	/// Does nothing until the job has finished. The field is cleared before the result is handled
	/// so that RefreshKeyboardRaster can start another job.
	/// </summary>
	private void CommitKeyboardRaster(bool accept)
	{
		Task<StaRenderer.RenderResult>? job = keyboardRasterJob;
		if (job == null || !job.IsCompleted)
		{
			return;
		}
		keyboardRasterJob = null;
		if (job.IsCompletedSuccessfully)
		{
			try
			{
				// The pending hits and context are published only when the caller accepts, the
				// context is unchanged since the request, and the upload succeeds. Otherwise
				// cachedKeyboardState is reset.
				if (accept && pendingKeyboardContext == KeyboardContextKey() && keyboard.UploadUiUpdate(job.Result))
				{
					keyboardHits = pendingKeyboardHits;
					publishedKeyboardContext = pendingKeyboardContext;
				}
				else
				{
					cachedKeyboardState = UiStrings.Bx();
				}
			}
			finally
			{
				// Runs in finally so that StaRenderer.Execute receives every successful result,
				// whether it was uploaded or not.
				StaRenderer.Execute(job.Result);
			}
		}
		else
		{
			// Reading Exception marks a faulted task's exception as observed, so it is not
			// reported as unobserved.
			_ = job.Exception;
			cachedKeyboardState = UiStrings.Bx();
		}
		pendingKeyboardHits = null;
	}

	private void RefreshKeyboardRaster()
	{
		// Publishes a finished job first. A job still running makes this return, so only one
		// keyboard job exists at a time.
		CommitKeyboardRaster(true);
		if (keyboardRasterJob != null)
		{
			return;
		}
		if (publishedKeyboardContext != KeyboardContextKey())
		{
			cachedKeyboard = null;
		}
		List<HitRegion>? hits = keyboardHits;
		// HudPainter.DeferScene is static, so it is swapped to RequestKeyboardRaster only for the
		// duration of RenderKeyboard and is restored in finally even if rendering throws.
		Func<LayeredSurface, BitmapSource> deferScene = HudPainter.DeferScene;
		pendingKeyboardContext = KeyboardContextKey();
		HudPainter.DeferScene = new Func<LayeredSurface, BitmapSource>(RequestKeyboardRaster);
		try
		{
			RenderKeyboard();
			// Hits produced for a started job stay pending until CommitKeyboardRaster. The finally
			// block restores the previous keyboardHits so that the live hits keep matching the
			// keyboard that was last published.
			if (keyboardRasterJob != null)
			{
				pendingKeyboardHits = keyboardHits;
			}
		}
		finally
		{
			HudPainter.DeferScene = deferScene;
			keyboardHits = hits;
		}
	}

	private void DisposeKeyboardRaster()
	{
		// The job field is cleared at once, and a continuation on the default scheduler still
		// passes a successful result to StaRenderer.Execute or observes a failure.
		keyboardRasterWorker?.Dispose();
		keyboardRasterWorker = null;
		Task<StaRenderer.RenderResult>? job = keyboardRasterJob;
		if (job != null)
		{
			job.ContinueWith(static finished =>
			{
				if (finished.IsCompletedSuccessfully)
				{
					StaRenderer.Execute(finished.Result);
				}
				else
				{
					_ = finished.Exception;
				}
			}, TaskScheduler.Default);
			keyboardRasterJob = null;
		}
	}

	private static string WindowLabel(HubWindow window)
	{
		// The second argument is true only for application captures.
		return LocalizationManager.TranslateTitle(window.Name, window.SourceKind == CaptureKind.Application);
	}
}
