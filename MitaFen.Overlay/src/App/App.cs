/*
 * Helper types nested in the main window drive and inspect the overlay's own UI during scripted
 * checks. Each class carries the state one predicate needs, such as an extension id, a pending
 * task or a retained instance id. That lets its methods be passed as parameterless or element
 * delegates to polling helpers like WaitUntilTruePumped, which keep the dispatcher running until
 * they return true. ExtensionTestDriver sends pipe requests to an owner process and counts
 * successful opens and closes, and ExtensionInstallChecks compares those live counters with
 * baselines taken earlier. Screenshots render a window into a 96 DPI PNG in an output directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Host;
using Launcher;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
namespace App;
internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
private sealed partial class CheckContext{
    /// <summary>
    /// Renders the given window, or the checked window when target is null, at its current actual
    /// size and writes it as PNG under the check directory, with a UiStrings suffix appended to
    /// name. Layout is forced and frames are pumped first so pending changes appear in the capture;
    /// a window with zero width or height makes the bitmap constructor throw.
    /// </summary>
    internal void SaveScreenshot(string name,Window target=null)
    {
        if(target==null)target=this.window;
        target.UpdateLayout();
        PumpFramesEvery(100);
        // 96 DPI makes one pixel equal one device-independent unit, so a 400 by 300 window yields
        // a 400 by 300 image; fractional sizes are truncated by the int cast.
        var bitmap=new RenderTargetBitmap((int)target.ActualWidth,(int)target.ActualHeight,96,96,PixelFormats.Pbgra32);
        bitmap.Render(target);
        var encoder=new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var stream=File.Create(Path.Combine(this.directory,name+Localization.UiStrings.IZ())))encoder.Save(stream);
    }

    /// <summary>
    /// IsManagerIdle, IsManagerNotBusy, IsManagerAvailable and CanUseManager all return the same
    /// negation of the manager's IsBusy flag, each usable as a polling predicate.
    /// </summary>
    internal bool IsManagerIdle()
    {
        return !this.window.extensionManager.IsBusy;
    }

    internal string GetOutputPath()
    {
        return Path.Combine(this.directory,Localization.UiStrings.asw());
    }

    internal string GetFullPackagePath()
    {
        return Path.GetFullPath(this.packagePath);
    }

    internal void SaveScreenshotNamed(string name)
    {
        this.SaveScreenshot(name,null);
    }

    /// <summary>
    /// Calls ReadInfo once per condition; Single throws unless Packages has exactly one element,
    /// even when the instance count is one.
    /// </summary>
    internal bool IsSingleInstanceReady()
    {
        return this.ReadInfo().Catalog.Instances.Length==1 && this.ReadInfo().Catalog.Packages.Single().State==Localization.UiStrings.gz();
    }

    internal bool HasWidgetManager()
    {
        return this.window.widgetManager!=null;
    }

    internal bool HasNoInstances()
    {
        return this.ReadInfo().Catalog.Instances.Length==0;
    }

    internal bool IsSingleInstanceHidden()
    {
        // True only when exactly one instance exists and the creator element is no longer visible.
        return this.ReadInfo().Catalog.Instances.Length==1 && !this.creator.IsVisible;
    }

    internal Rect GetButtonBounds(Button button)
    {
        // Maps the button's own rectangle into the window's coordinates; TransformToAncestor
        // throws if the window is not an ancestor of the button.
        return button.TransformToAncestor(this.window).TransformBounds(new Rect(button.RenderSize));
    }

    internal bool HasSingleInstance()
    {
        return this.ReadInfo().Catalog.Instances.Length==1;
    }

    internal bool IsManagerNotBusy()
    {
        return !this.window.extensionManager.IsBusy;
    }

    internal bool IsManagerAvailable()
    {
        return !this.window.extensionManager.IsBusy;
    }

    internal bool CanUseManager()
    {
        return !this.window.extensionManager.IsBusy;
    }

    /// <summary>
    /// Two-stage layout check: every visible text block picked by the first cached filter must pass
    /// the room filter, and only then must every visible interactive element sit horizontally
    /// inside the manager. Filters are stored in static DelegateCache fields on first use through
    /// ??=, so later calls reuse the same delegates.
    /// </summary>
    internal bool AllTextVisibleInManager()
    {
        if(FindVisualChildren<TextBlock>(this.window.extensionManager).Where(DelegateCache.TextBlockFilterFour??=DelegateCache.Instance.IsVisibleWithLyPrefix).All(DelegateCache.TextBlockFilterFive??=DelegateCache.Instance.HasRoomForText))
            return FindVisualChildren<FrameworkElement>(this.window.extensionManager).Where(DelegateCache.ElementFilterTwo??=DelegateCache.Instance.IsVisibleInteractiveControl).All(this.IsWithinManagerBounds);
        return false;
    }

    /// <summary>
    /// Allows one unit of slack on each side, so an element spanning -0.5 to 300.8 inside a
    /// 300-wide manager passes, while one reaching 301.5 fails; vertical extent is not checked.
    /// </summary>
    internal bool IsWithinManagerBounds(FrameworkElement element)
    {
        var bounds=element.TransformToAncestor(this.window.extensionManager).TransformBounds(new Rect(new Size(element.ActualWidth,element.ActualHeight)));
        return bounds.Left >=-1 && bounds.Right <= this.window.extensionManager.ActualWidth+1;
    }
}

/// <summary>
/// Pairs a timer with a nested dispatcher frame: the first tick stops the timer and ends the frame,
/// so pushing that frame returns after one interval.
/// </summary>
private sealed class FrameWaiter{
    public DispatcherTimer timer;
    public DispatcherFrame frame;

    internal void OnTick(object sender,EventArgs e)
    {
        // Stopping first keeps later ticks from firing against a frame that has already exited.
        this.timer.Stop();
        this.frame.Continue=false;
    }
}

/// <summary>
/// Holds a task so its completion check can be handed to a polling loop as a parameterless
/// predicate.
/// </summary>
private sealed class TaskWaitPumpedState<T0>{
    public Task<T0> task;

    internal bool IsTaskCompleted()
    {
        return this.task.IsCompleted;
    }
}

private sealed class ButtonIdMatcher{
    public string ExpectedId;

    internal bool MatchesButtonId(Button button)
    {
        // Exact, case-sensitive comparison with the stored id, suitable as a Where or Single
        // predicate over buttons.
        return AutomationProperties.GetAutomationId(button)==this.ExpectedId;
    }
}

/// <summary>
/// State shared by the predicates of one extension scenario: the extension id, the manager panel
/// and its choice list, pending drop and creation tasks, a retained instance id with its row, and
/// the probe context whose owner process and session are used for pipe requests. The caller assigns
/// each field before the predicate that reads it runs, since an unset task or control makes that
/// predicate throw.
/// </summary>
private sealed class ExtensionStepChecks{
    public string runtime;
    public Task dropFirst;
    public string ExtensionId;
    public StackPanel closingDetails;
    public ExtensionManagerPanel manager;
    public ListBox choiceList;
    public Task staleCreation;
    public Guid retained;
    public ListBoxItem retainedRow;
    public Rect pageBounds;
    public Button duplicateWidget;
    public CheckBox feature;
    public ContributionItem wrist;
    public Task dropSecond;
    public CheckContext Probe;
    public Func<ListBoxItem,bool> ChoiceRowFilter;
    public Func<ListBoxItem,bool> ChoiceRowAnyFilter;

    /// <summary>
    /// Reads the session token from a JSON file in the runtime directory, opened with ReadWrite
    /// sharing so it can be read while another handle keeps it open for writing. A missing file,
    /// unparsable JSON, a missing property or a non-string value all yield false, because any
    /// exception is caught, so the method can be polled until the file is ready.
    /// </summary>
    internal bool TryLoadSession()
    {
        try
        {
            string path=Path.Combine(this.runtime,Localization.UiStrings.CQ());
            if(!File.Exists(path))return false;
            using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
            using var document=JsonDocument.Parse(stream);
            // A JSON null value falls back to the UiStrings default; true is returned only when
            // the stored session is non-empty.
            this.Probe.session=document.RootElement.GetProperty(Localization.UiStrings.gF()).GetString()??Localization.UiStrings.Bx();
            return this.Probe.session.Length>0;
        }
        catch
        {
            return false;
        }
    }

    internal bool IsFirstDropCompleted()
    {
        return this.dropFirst.IsCompleted;
    }

    /// <summary>
    /// The panel entry, detail, summary, header, footer and tail matchers below apply this same
    /// prefix-plus-extension-id comparison; only their names differ.
    /// </summary>
    internal bool MatchesPanelId(StackPanel panel)
    {
        return AutomationProperties.GetAutomationId(panel)==Localization.UiStrings.Ma()+this.ExtensionId;
    }

    /// <summary>
    /// Same pattern for expander cards with a different prefix; MatchesRowSuffix additionally
    /// appends a trailing string.
    /// </summary>
    internal bool MatchesRowId(ExpanderCard card)
    {
        return AutomationProperties.GetAutomationId(card)==Localization.UiStrings.lZ()+this.ExtensionId;
    }

    internal bool MatchesPanelEntry(StackPanel panel)
    {
        return AutomationProperties.GetAutomationId(panel)==Localization.UiStrings.Ma()+this.ExtensionId;
    }

    internal bool MatchesPanelDetail(StackPanel panel)
    {
        return AutomationProperties.GetAutomationId(panel)==Localization.UiStrings.Ma()+this.ExtensionId;
    }

    internal bool MatchesPanelSummary(StackPanel panel)
    {
        return AutomationProperties.GetAutomationId(panel)==Localization.UiStrings.Ma()+this.ExtensionId;
    }

    internal bool IsClosingDetailsHidden()
    {
        return !this.closingDetails.IsVisible;
    }

    internal bool MatchesPanelHeader(StackPanel panel)
    {
        return AutomationProperties.GetAutomationId(panel)==Localization.UiStrings.Ma()+this.ExtensionId;
    }

    internal bool MatchesCheckBoxId(CheckBox checkBox)
    {
        return AutomationProperties.GetAutomationId(checkBox)==Localization.UiStrings.lA()+this.ExtensionId;
    }

    internal bool MatchesExtension(ExtensionListItem item)
    {
        return item.Extension==this.ExtensionId;
    }

    internal bool MatchesExtensionEntry(ExtensionListItem item)
    {
        return item.Extension==this.ExtensionId;
    }

    /// <summary>
    /// Pattern matching on Tag skips rows whose Tag is null or not an ExtensionListItem instead of
    /// throwing.
    /// </summary>
    internal bool MatchesItemExtension(ListBoxItem row)
    {
        return row.Tag is ExtensionListItem item && item.Extension==this.ExtensionId;
    }

    /// <summary>
    /// Sends a pipe request whose payload carries the extension id and the enabled flag, waits for
    /// it with a pumped wait so the UI thread keeps running, then polls until the choice list
    /// reflects the flag. The RevisionCheck captures enabled and revision so that each poll first
    /// reports that revision to the manager before inspecting the list.
    /// </summary>
    internal void SetEnabledAtRevision(bool enabled,long revision)
    {
        var check=new RevisionCheck();
        check.Owner=this;
        check.revision=revision;
        check.enabled=enabled;
        var result=WaitForTaskResultPumped(PipeProtocol.SendRequestAsync(this.Probe.owner.Id,this.Probe.session,Localization.UiStrings.gg(),JsonSerializer.Serialize(new ExtensionRequestPayload(this.ExtensionId,Localization.UiStrings.Bx(),Localization.UiStrings.Bx(),Localization.UiStrings.Bx(),check.enabled,false,Guid.Empty),ExtensionJson.Options),0,5000));
        // A failed request surfaces its error text as an InvalidOperationException, ending the
        // check.
        if(!result.Ok)throw new InvalidOperationException(result.Error);
        WaitUntilTruePumped(new Func<bool>(check.IsChoiceStateEnabled));
    }

    internal bool MatchesItemExtensionEntry(ListBoxItem row)
    {
        return row.Tag is ExtensionListItem item && item.Extension==this.ExtensionId;
    }

    internal bool IsStaleCreationCompleted()
    {
        return this.staleCreation.IsCompleted;
    }

    internal bool ChoiceListHasThreeItems()
    {
        // Each poll passes a fixed value to OnRevisionChanged before counting; the predicate turns
        // true once exactly three items are present.
        this.manager.OnRevisionChanged(1000003);
        return this.choiceList.Items.Count==3;
    }

    internal bool ChoiceMatchesExtension()
    {
        this.manager.OnRevisionChanged(1000004);
        // The row filter is created once and cached in ChoiceRowAnyFilter; OfType skips items that
        // are not ListBoxItem containers.
        return this.choiceList.Items.OfType<ListBoxItem>().Any(this.ChoiceRowAnyFilter??=this.MatchesItemExtensionRow);
    }

    internal bool MatchesItemExtensionRow(ListBoxItem row)
    {
        return row.Tag is ExtensionListItem item && item.Extension==this.ExtensionId;
    }

    internal bool MatchesItemExtensionCell(ListBoxItem row)
    {
        return row.Tag is ExtensionListItem item && item.Extension==this.ExtensionId;
    }

    internal bool MatchesRetainedRow(ListBoxItem row)
    {
        return AutomationProperties.GetAutomationId(row)==Localization.UiStrings.HN()+this.retained;
    }

    internal bool MatchesRetainedButton(Button button)
    {
        return AutomationProperties.GetAutomationId(button)==Localization.UiStrings.hX()+this.retained;
    }

    /// <summary>
    /// True when some text block in the retained row passes the cached text filter;
    /// RetainedRowHasNoText is the negative counterpart, with its own filter and a different value
    /// passed to OnRevisionChanged.
    /// </summary>
    internal bool RetainedRowHasText()
    {
        this.manager.OnRevisionChanged(2000001);
        return FindVisualChildren<TextBlock>(this.retainedRow).Any(DelegateCache.TextBlockFilterTwo??=DelegateCache.Instance.ContainsVhText);
    }

    /// <summary>
    /// Horizontal containment with one unit of slack, and the bottom may lie at most one unit below
    /// the page's top edge. For a page spanning 0 to 300 with top 4.5, bounds from 10 to 200 ending
    /// at y=5 pass, since 5 &lt;= 5.5.
    /// </summary>
    internal bool IsWithinPageBounds(Rect bounds)
    {
        return bounds.Left>=this.pageBounds.Left-1 && bounds.Right<=this.pageBounds.Right+1 && bounds.Bottom<=this.pageBounds.Top+1;
    }

    internal bool RetainedRowHasNoText()
    {
        this.manager.OnRevisionChanged(2000002);
        return !FindVisualChildren<TextBlock>(this.retainedRow).Any(DelegateCache.TextBlockFilterThree??=DelegateCache.Instance.ContainsVhTextAlt);
    }

    /// <summary>
    /// True once the catalog lists two instances and the duplicate button is enabled.
    /// </summary>
    internal bool HasTwoInstancesAndEnabledDuplicate()
    {
        return this.Probe.ReadInfo().Catalog.Instances.Length==2 && this.duplicateWidget.IsEnabled;
    }

    /// <summary>
    /// Selects instances whose id differs from the retained id.
    /// </summary>
    internal bool IsNotRetained(ExtensionInstance instance)
    {
        return instance.Id!=this.retained;
    }

    internal bool MatchesExtensionRecord(ExtensionListItem item)
    {
        return item.Extension==this.ExtensionId;
    }

    internal bool MatchesExtensionRecordEntry(ExtensionListItem item)
    {
        return item.Extension==this.ExtensionId;
    }

    internal bool MatchesPanelFooter(StackPanel panel)
    {
        return AutomationProperties.GetAutomationId(panel)==Localization.UiStrings.Ma()+this.ExtensionId;
    }

    internal bool MatchesRowEntry(ExpanderCard card)
    {
        return AutomationProperties.GetAutomationId(card)==Localization.UiStrings.lZ()+this.ExtensionId;
    }

    internal bool MatchesRowDetail(ExpanderCard card)
    {
        return AutomationProperties.GetAutomationId(card)==Localization.UiStrings.lZ()+this.ExtensionId;
    }

    internal bool MatchesRowSummary(ExpanderCard card)
    {
        return AutomationProperties.GetAutomationId(card)==Localization.UiStrings.lZ()+this.ExtensionId;
    }

    internal bool MatchesRowSuffix(ExpanderCard card)
    {
        return AutomationProperties.GetAutomationId(card)==Localization.UiStrings.lZ()+this.ExtensionId+Localization.UiStrings.HV();
    }

    internal bool MatchesPanelTail(StackPanel panel)
    {
        return AutomationProperties.GetAutomationId(panel)==Localization.UiStrings.Ma()+this.ExtensionId;
    }

    /// <summary>
    /// Compares against the stored feature checkbox's own automation id, so the stored checkbox and
    /// any other sharing that id all match.
    /// </summary>
    internal bool MatchesFeatureCheckBox(CheckBox checkBox)
    {
        return AutomationProperties.GetAutomationId(checkBox)==AutomationProperties.GetAutomationId(this.feature);
    }

    internal bool MatchesCheckBoxEntry(CheckBox checkBox)
    {
        return AutomationProperties.GetAutomationId(checkBox)==Localization.UiStrings.lA()+this.ExtensionId;
    }

    internal bool MatchesExtensionKind(ContributionItem placement)
    {
        // Matches a contribution on both extension id and kind, with kind compared against a
        // UiStrings value.
        return placement.ExtensionId==this.ExtensionId && placement.Kind==Localization.UiStrings.WristWindow();
    }

    internal bool MatchesComboBoxId(ComboBox comboBox)
    {
        // The expected id joins a prefix, the extension id, a separator string and the stored
        // wrist contribution's id, so wrist must be set before this runs.
        return AutomationProperties.GetAutomationId(comboBox)==Localization.UiStrings.MJ()+this.ExtensionId+Localization.UiStrings.asX()+this.wrist.Id;
    }

    internal bool MatchesWristId(ContributionItem placement)
    {
        return placement.Kind==Localization.UiStrings.WristWindow() && placement.Id==this.wrist.Id;
    }

    internal bool IsSecondDropCompleted()
    {
        return this.dropSecond.IsCompleted;
    }
}

/// <summary>
/// Captures the revision and the expected enabled state for one SetEnabledAtRevision call.
/// IsChoiceStateEnabled compares whether a row for the extension is present against enabled, so
/// enabled=false waits for the row to disappear.
/// </summary>
private sealed class RevisionCheck{
    public long revision;
    public bool enabled;
    public ExtensionStepChecks Owner;

    internal bool IsChoiceStateEnabled()
    {
        this.Owner.manager.OnRevisionChanged(this.revision);
        return this.Owner.choiceList.Items.OfType<ListBoxItem>().Any(this.Owner.ChoiceRowFilter??=this.Owner.MatchesItemExtensionEntry)==this.enabled;
    }
}

/// <summary>
/// Matches a row or button whose automation id is a prefix followed by the duplicate instance's
/// GUID in its default hyphenated string form.
/// </summary>
private sealed class DuplicateCheck{
    public Guid duplicate;

    internal bool MatchesItemDuplicate(ListBoxItem row)
    {
        return AutomationProperties.GetAutomationId(row)==Localization.UiStrings.HN()+this.duplicate;
    }

    internal bool MatchesButtonDuplicate(Button button)
    {
        return AutomationProperties.GetAutomationId(button)==Localization.UiStrings.hX()+this.duplicate;
    }
}

private sealed class RenameCheck{
    public Task secondCreation;
    public ExtensionListItem afterDeletion;

    internal bool IsSecondCreationCompleted()
    {
        return this.secondCreation.IsCompleted;
    }

    /// <summary>
    /// Selects instances whose name differs from the NewName recorded on the item captured after
    /// deletion.
    /// </summary>
    internal bool HasDifferentName(ExtensionInstance instance)
    {
        return instance.Name!=this.afterDeletion.NewName;
    }
}

/// <summary>
/// Sends commands to the owner process and inspects the manager panel. It counts delete attempts,
/// can fail the next delete locally without contacting the process, and counts successful opens and
/// closes so predicates can compare against earlier counts; checks collects result lines and output
/// is the screenshot directory.
/// </summary>
private sealed class ExtensionTestDriver{
    public int deleteCalls;
    public bool failNextDelete;
    public System.Diagnostics.Process owner;
    public string session;
    public int opens;
    public int closes;
    public ExtensionManagerPanel manager;
    public Window window;
    public List<string> checks;
    public string output;

    /// <summary>
    /// deleteCalls grows for every delete attempt, including one failed locally; with
    /// failNextDelete set, the flag is cleared and a failed result is returned, so only that one
    /// delete fails. opens and closes rise only on success, so two successful opens and one failed
    /// open leave opens at 2.
    /// </summary>
    internal async Task<OperationResult> SendCommandAsync(string operation,string data)
    {
        if(operation==Localization.UiStrings.HG())
        {
            this.deleteCalls++;
            if(this.failNextDelete)
            {
                this.failNextDelete=false;
                return new OperationResult(false,Localization.UiStrings.Bx(),Localization.UiStrings.asT(),null);
            }
        }
        var result=await PipeProtocol.SendRequestAsync(this.owner.Id,this.session,operation,data,0,5000);
        if(result.Ok && operation==Localization.UiStrings.gK())this.opens++;
        if(result.Ok && operation==Localization.UiStrings.aVC())this.closes++;
        return result;
    }

    /// <summary>
    /// Serializes data with the shared extension JSON options, blocks on the async call through a
    /// waiting helper, and turns a failed result into InvalidOperationException, so callers only
    /// ever receive successful results.
    /// </summary>
    internal OperationResult SendCommand(string operation,object data)
    {
        var result=WaitForTaskResultWithMessage(this.SendCommandAsync(operation,JsonSerializer.Serialize(data,ExtensionJson.Options)));
        if(!result.Ok)throw new InvalidOperationException(result.Error);
        return result;
    }

    /// <summary>
    /// Requests the catalog with an empty request body and deserializes the response's Data with
    /// the same options.
    /// </summary>
    internal CatalogModel GetExtensionState()
    {
        return JsonSerializer.Deserialize<CatalogModel>(this.SendCommand(Localization.UiStrings.Cd(),new EmptyRequest()).Data,ExtensionJson.Options);
    }

    /// <summary>
    /// Uses the first ListBox that FindAncestors yields from the manager and returns its
    /// ListBoxItem containers; First throws if there is none.
    /// </summary>
    internal IEnumerable<ListBoxItem> GetManagerItems()
    {
        return FindAncestors<ListBox>(this.manager).First().Items.OfType<ListBoxItem>();
    }

    /// <summary>
    /// Ids starting with the row prefix are looked up among the manager list's items, and any other
    /// id among elements reached from the window; Single throws unless exactly one element matches.
    /// </summary>
    internal FrameworkElement FindElementById(string id)
    {
        var matcher=new IdMatcher();
        matcher.ExpectedId=id;
        if(!matcher.ExpectedId.StartsWith(Localization.UiStrings.HN()))
            return FindAncestors<FrameworkElement>(this.window).Single(matcher.MatchesElementId);
        return this.GetManagerItems().Single(matcher.MatchesItemId);
    }

    /// <summary>
    /// True only when some button passes the cached enabled filter and every ManagementPage found
    /// passes the readiness filter; with no pages, All is vacuously true.
    /// </summary>
    internal bool AllManagerItemsMatch()
    {
        if(FindAncestors<Button>(this.manager).Any(DelegateCache.ButtonFilterFourteen??=DelegateCache.Instance.IsEnabledHqButton))
            return FindAncestors<ManagementPage>(this.manager).All(DelegateCache.SettingFilterFour??=DelegateCache.Instance.IsReadyForWork);
        return false;
    }

    /// <summary>
    /// Appends a line with a pass or fail marker, then throws on failure, so the first failed check
    /// stops the run with its failure already recorded.
    /// </summary>
    internal void RecordCheck(bool passed,string message)
    {
        this.checks.Add((passed?Localization.UiStrings.PassPrefix():Localization.UiStrings.FailPrefix())+message);
        if(!passed)throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Unlike CheckContext.SaveScreenshot, this pumps no frames, and the rendered bitmap goes
    /// through the manager's ComposeConfirmationImage together with the window before encoding.
    /// </summary>
    internal void CaptureScreenshot(string name)
    {
        this.window.UpdateLayout();
        var bitmap=new RenderTargetBitmap((int)this.window.ActualWidth,(int)this.window.ActualHeight,96,96,PixelFormats.Pbgra32);
        bitmap.Render(this.window);
        var encoder=new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(this.manager.ComposeConfirmationImage(bitmap,this.window)));
        using(var stream=File.Create(Path.Combine(this.output,name+Localization.UiStrings.IZ())))encoder.Save(stream);
    }

    internal bool HasClosedExtension()
    {
        return this.closes>0;
    }

    /// <summary>
    /// IsRetryDisabled and IsAddDisabled look up the same id and return the same value; the cast
    /// throws if the found element is not a Button.
    /// </summary>
    internal bool IsRetryDisabled()
    {
        return !((Button)this.FindElementById(Localization.UiStrings.hQ())).IsEnabled;
    }

    internal bool IsAddDisabled()
    {
        return !((Button)this.FindElementById(Localization.UiStrings.hQ())).IsEnabled;
    }

    internal bool HasManagerText()
    {
        return FindAncestors<TextBlock>(this.manager).Any(DelegateCache.TextBlockFilterSix??=DelegateCache.Instance.HasAssText);
    }
}

/// <summary>
/// Same timer-and-frame pairing as FrameWaiter: the first tick stops the timer and lets the pushed
/// frame return.
/// </summary>
private sealed class FramePump{
    public DispatcherTimer timer;
    public DispatcherFrame frame;

    internal void OnTick(object sender,EventArgs e)
    {
        this.timer.Stop();
        this.frame.Continue=false;
    }
}

/// <summary>
/// Wraps a task so its completion can be polled as a parameterless predicate.
/// </summary>
private sealed class TaskPoll<T0>{
    public Task<T0> task;

    internal bool IsCompleted()
    {
        return this.task.IsCompleted;
    }
}

/// <summary>
/// Holds the id for FindElementById so the same comparison works over list items or any framework
/// element.
/// </summary>
private sealed class IdMatcher{
    public string ExpectedId;

    internal bool MatchesItemId(ListBoxItem row)
    {
        return AutomationProperties.GetAutomationId(row)==this.ExpectedId;
    }

    internal bool MatchesElementId(FrameworkElement element)
    {
        return AutomationProperties.GetAutomationId(element)==this.ExpectedId;
    }
}

private sealed partial class ExtensionInstallChecks{
    /// <summary>
    /// Baselines for one install scenario: open and close counts taken before an action, the ids
    /// present before a copy, and the repository and installed extension used to read per-instance
    /// state. Predicates compare the driver's live counters against these values, so each baseline
    /// must be captured before the action it measures.
    /// </summary>
    public string runtime;
    public ExtensionInstance first;
    public int accordionCloses;
    public int accordionOpens;
    public int before;
    public int priorCloses;
    public ExtensionRepository repository;
    public InstalledExtension installed;
    public HashSet<Guid> priorIds;
    public ExtensionInstance copied;
    public ExtensionManifest legacy;
    public ExtensionInstance legacyInstance;
    public System.Windows.Controls.Primitives.Popup popup;
    public ExtensionTestDriver Driver;
    public Func<ListBoxItem,bool> FirstItemFilter;
    public Func<ExtensionInstance,bool> LegacyInstanceFilter;
    public Func<ListBoxItem,bool> LegacyItemFilter;
    public Func<ListBoxItem,bool> CopiedItemFilter;
    public Predicate<ListBoxItem> LegacyItemFilter2;
    public Predicate<ListBoxItem> ClosingItemPredicate;
    public Func<ExtensionInstance,bool> CopiedInstanceFilter;

    internal bool RuntimeFileExists()
    {
        return File.Exists(Path.Combine(this.runtime,Localization.UiStrings.CQ()));
    }

    internal bool AnyItemMatchesFirst()
    {
        return this.Driver.GetManagerItems().Any(this.FirstItemFilter??=this.MatchesFirstItem);
    }

    internal bool MatchesFirstItem(ListBoxItem row)
    {
        return AutomationProperties.GetAutomationId(row)==Localization.UiStrings.HN()+this.first.Id;
    }

    /// <summary>
    /// Closed means a close has succeeded since the baseline and no ManagementPage remains under
    /// the manager.
    /// </summary>
    internal bool IsAccordionClosed()
    {
        return this.Driver.closes>this.accordionCloses && !FindAncestors<ManagementPage>(this.Driver.manager).Any();
    }

    /// <summary>
    /// An open counts only after the request succeeded and the counter passed the baseline;
    /// HasOpenedSinceBaseline and HasOpenedAfterBaseline do the same against before.
    /// </summary>
    internal bool IsAccordionOpened()
    {
        return this.Driver.opens>this.accordionOpens && this.Driver.AllManagerItemsMatch();
    }

    internal bool HasOpenedSinceBaseline()
    {
        return this.Driver.opens>this.before && this.Driver.AllManagerItemsMatch();
    }

    internal bool HasNewClose()
    {
        return this.Driver.closes>this.priorCloses;
    }

    internal bool HasOpenedAfterBaseline()
    {
        return this.Driver.opens>this.before && this.Driver.AllManagerItemsMatch();
    }

    /// <summary>
    /// Reads stored state for the instance, passing 1, and returns one integer property; throws if
    /// the property is missing or is not a number that fits in Int32.
    /// </summary>
    internal int ReadStateInt(Guid id)
    {
        var state=this.repository.ReadState(this.installed,id,1).Data;
        return state.GetProperty(Localization.UiStrings.jT()).GetInt32();
    }

    internal bool FirstStateIsOne()
    {
        return this.ReadStateInt(this.first.Id)==1;
    }

    /// <summary>
    /// Expects exactly one more instance than the baseline, both in the catalog and among prefixed
    /// list items; with three prior ids it waits for four of each before checking readiness.
    /// </summary>
    internal bool HasExpectedCountAndSession()
    {
        if(this.Driver.GetExtensionState().Catalog.Instances.Length==this.priorIds.Count+1)
        {
            if(FindAncestors<ListBoxItem>(this.Driver.manager).Count(DelegateCache.ListItemFilter??=DelegateCache.Instance.HasHnPrefix)==this.priorIds.Count+1)
                return this.Driver.AllManagerItemsMatch();
        }
        return false;
    }

    /// <summary>
    /// Selects the instance added after the baseline, whose id was not present before.
    /// </summary>
    internal bool IsNotPriorId(ExtensionInstance instance)
    {
        return !this.priorIds.Contains(instance.Id);
    }

    internal bool CopiedStateIsTwo()
    {
        return this.ReadStateInt(this.copied.Id)==2;
    }

    /// <summary>
    /// Fetches the catalog afresh on each call, so polling this sends one request per poll.
    /// </summary>
    internal bool AnyInstanceLegacy()
    {
        return this.Driver.GetExtensionState().Catalog.Instances.Any(this.LegacyInstanceFilter??=this.HasLegacyExtensionId);
    }

    internal bool HasLegacyExtensionId(ExtensionInstance instance)
    {
        return instance.ExtensionId==this.legacy.Id;
    }

    internal bool MatchesLegacyExtension(ExtensionInstance instance)
    {
        return instance.ExtensionId==this.legacy.Id;
    }

    internal bool AnyLegacyItem()
    {
        return this.Driver.GetManagerItems().Any(this.LegacyItemFilter??=this.MatchesLegacyItem);
    }

    /// <summary>
    /// legacyInstance must be set before this runs; the id is compared as a prefix followed by the
    /// instance's GUID.
    /// </summary>
    internal bool MatchesLegacyItem(ListBoxItem row)
    {
        return AutomationProperties.GetAutomationId(row)==Localization.UiStrings.HN()+this.legacyInstance.Id;
    }
}
}
