/*
 * Provides a WPF window that checks GitHub releases for the alpha channel, downloads a full
 * package for development installations, imports a signed local ZIP, prepares an update and hands
 * it to a separate worker, and recovers an unfinished transaction. Every operation runs through
 * Run, which sets busy, owns the cancellation source, and turns cancellation or failure into a
 * state message plus a retry action. Run then calls Refresh, which derives every button's enabled
 * state and visibility from the shared fields (installation, available, onlinePlan, localZip,
 * localManifest, busy, retryAction, errorInfo). Progress from background work reaches the controls
 * through ProgressReporter, while a DownloadMeter and a 400 ms timer keep the speed and ETA line
 * live. CheckInteractions drives the same window off-screen through these paths as a self-check.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using MitaFen.Overlay;
using MitaFen.UpdateCore;

namespace MitaFen.Updater;
/// <summary>
/// Selection state: available and onlinePlan come from an online check, while localZip and
/// localManifest come from an import; Check, Import and SelectInstallation each clear the other
/// source. busy blocks a second Run, and retryAction holds the last failed or cancelled operation.
/// </summary>
internal sealed class UpdaterWindow:Window{string installation;readonly bool autoInstall,review;readonly GithubUpdates github;AvailableUpdate available;OnlineUpdatePlan onlinePlan;string localZip;PackageManifest localManifest;CancellationTokenSource cancellation;bool busy,started,closeAfterCancel;string downloadedPackage;Func<Task>? retryAction;readonly DownloadMeter meter=new();readonly System.Windows.Threading.DispatcherTimer transferTimer;bool transferring;readonly TextBlock version=DesktopUiTheme.Text("",15,false),target=DesktopUiTheme.Text("检查在线版本，或导入全量 ZIP。",14,true),state=DesktopUiTheme.Text("尚未检查更新。",13,true),path=DesktopUiTheme.Text("",12,true),packageInfo=DesktopUiTheme.Text("",13,true),transferInfo=DesktopUiTheme.Text("",13,true);
 readonly TextBox errorInfo=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,MaxHeight=76,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,BorderThickness=new(0),Background=System.Windows.Media.Brushes.Transparent,Foreground=System.Windows.Media.Brushes.Orange,Padding=new(0),Margin=new(0,7,0,0),Visibility=Visibility.Collapsed},notes=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalContentAlignment=VerticalAlignment.Top,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,BorderThickness=new(0),Background=System.Windows.Media.Brushes.Transparent,Foreground=System.Windows.Media.Brushes.White,FontSize=14,Padding=new(0)};readonly ProgressBar progress=new(){Height=5,Minimum=0,Maximum=100,Margin=new(0,12,0,12)};
 readonly Button check=DesktopUiTheme.Action("检查更新"),install=DesktopUiTheme.Action("更新并重启",true),import=DesktopUiTheme.Action("导入全量 ZIP"),choose=DesktopUiTheme.Action("选择安装目录"),cancel=DesktopUiTheme.Action("取消"),recover=DesktopUiTheme.Action("恢复未完成的更新"),openDownload=DesktopUiTheme.Action("打开下载目录"),retry=DesktopUiTheme.Action("重试",true);
 /// <summary>
 /// Self-check: creates development and release fixture installations under directory, shows the
 /// window off-screen in review mode so no network check starts, and asserts button, text and
 /// progress states. It also saves PNG snapshots, writes every PASS/FAIL line to checks.txt and
 /// returns 1 if any check failed, otherwise 0.
 /// </summary>
 internal static int CheckInteractions(string directory)
 {
  directory=Path.GetFullPath(directory);Directory.CreateDirectory(directory);var checks=new List<string>();
  // Records a result instead of throwing, so later checks still run after one fails.
  void Expect(bool value,string name)=>checks.Add((value?"PASS: ":"FAIL: ")+name);
  var development=Path.Combine(directory,"development");var release=Path.Combine(directory,"release");
  UpdateJson.Write(Path.Combine(development,"version.json"),new{Version="dev-fixture",Channel="development"});
  UpdateJson.Write(Path.Combine(release,"version.json"),new{Version="Alpha141",BuildId="base",Sequence=1,Branch="alpha"});
  // Full is 100 bytes and Delta is 50 bytes; the notes hold Markdown markers so the plain-text
  // conversion can be checked.
  var available=new AvailableUpdate(new(){Version="Alpha142",BuildId="next",Sequence=2,BaseBuildId="base",Full=new("full.zip",100,""),Delta=new("delta.zip",50,"")},"# 更新说明\n- **独立更新器**：`updater`","","","");
  // OnExplicitShutdown keeps the application alive between the window operations until the finally
  // block shuts it down.
  var app=new System.Windows.Application{ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown};
  // Placing the window at -10000 keeps it off-screen while it is still laid out and rendered for
  // the snapshots.
  var window=new UpdaterWindow(development,review:true){ShowActivated=false,ShowInTaskbar=false,Left=-10000,Top=-10000,WindowStartupLocation=WindowStartupLocation.Manual};
  void Capture(string name)
  {
   window.UpdateLayout();var root=(FrameworkElement)window.Content;
   // The bitmap is sized from the root grid plus its margin, so the 26-pixel border around the
   // content is included.
   var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth+root.Margin.Left+root.Margin.Right),(int)Math.Ceiling(root.ActualHeight+root.Margin.Top+root.Margin.Bottom),96,96,System.Windows.Media.PixelFormats.Pbgra32);
   bitmap.Render(window);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
   using var stream=File.Create(Path.Combine(directory,name+".png"));encoder.Save(stream);
  }
  // Runs a nested dispatcher frame until ApplicationIdle, so every queued higher-priority work
  // item, including coalesced progress, runs before the next assertion.
  void Pump()
  {
   var frame=new System.Windows.Threading.DispatcherFrame();
   window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new Action(()=>frame.Continue=false));
   System.Windows.Threading.Dispatcher.PushFrame(frame);
  }
  try
  {
   window.Show();
   // Asserts only the current process-wide render mode; this method never sets it.
   Expect(System.Windows.Media.RenderOptions.ProcessRenderMode==System.Windows.Interop.RenderMode.SoftwareOnly,"Updater uses its own software renderer without changing the VR process");
   // Before SetAvailable, available is null, and Refresh on a development installation then
   // disables install.
   Expect(!window.install.IsEnabled,"No download action before release check completes");
   window.SetAvailable(available);window.Refresh();
   Expect(window.install.IsEnabled&&Equals(window.install.Content,"下载全量包"),"Development entry has an enabled full-package download action");
   Expect(!window.import.IsEnabled,"Release ZIP cannot overwrite a development installation");
   Expect(window.state.Text.Contains("尚未下载")&&window.target.Text.Contains("Alpha142"),"Development idle state names available release and explicitly says download has not started");
   Expect(window.progress.Visibility==Visibility.Collapsed,"Idle state does not display a misleading empty progress bar");
   Expect(!window.notes.Text.Contains("**")&&!window.notes.Text.Contains('`')&&!window.notes.Text.StartsWith('#'),"Release notes show readable plain text");
   Capture("development-ready");
   // busy is set directly, without Run, to test only how Refresh reacts to it.
   window.busy=true;window.Refresh();
   Expect(!window.install.IsEnabled&&!window.check.IsEnabled&&!window.choose.IsEnabled,"Busy operation prevents conflicting actions");
   Expect(window.progress.Visibility==Visibility.Visible&&window.cancel.Visibility==Visibility.Visible,"Busy operation exposes progress and cancellation");
   window.busy=false;
   // The release fixture has sequence 1 and the update has sequence 2, so install turns on once
   // the update is set again.
   window.SelectInstallation(release);
   Expect(window.available==null&&window.notes.Text.Length==0&&!window.install.IsEnabled,"Changing installation clears stale release selection");
   Expect(window.import.IsEnabled&&Equals(window.install.Content,"更新并重启"),"Release directory offers local import and install action");
   window.SetAvailable(available);window.Refresh();
   Expect(window.install.IsEnabled&&window.state.Text.Contains("开始差分更新"),"Matching release base enables delta install without claiming download has started");
   Capture("release-ready");
   var finalRelease=available with{Manifest=available.Manifest with{BuildId="chain-final",Sequence=4,BaseBuildId="next"}};
   // OnlineUpdatePlan is built through its non-public constructor from the installed state, the
   // target and the two-step chain, standing for a path from base through next to chain-final.
   var finalPlan=(OnlineUpdatePlan)Activator.CreateInstance(typeof(OnlineUpdatePlan),System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance,null,[UpdateJson.Installed(release),finalRelease,new AvailableUpdate[]{available,finalRelease}],null)!;
   window.SetAvailable(finalRelease,finalPlan);window.Refresh();
   // With a plan of more than one delta step, SetPackageInfo reports the step count and
   // onlinePlan.DownloadBytes instead of a single package size.
   Expect(window.state.Text.Contains("开始差分更新")&&window.packageInfo.Text.Contains("共 2 个包")&&window.packageInfo.Text.Contains("100 B"),"Cross-version review displays the planned chain count and total download size");
   Capture("release-chain-ready");
   // A base build id that differs from the installed "base" makes GithubUpdates.UseDelta choose
   // the full package when no plan is given.
   window.SetAvailable(available with{Manifest=available.Manifest with{BaseBuildId="different"}});window.Refresh();
   Expect(window.state.Text.Contains("开始全量更新"),"Other release base clearly selects full update");
   window.busy=true;window.Refresh();
   var events=new List<string>();
   using(var report=window.ProgressReporter())
   {
    window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,new Action(()=>events.Add("paint")));
    window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,new Action(()=>events.Add("input")));
    // The outer callback counts how many times reports actually reach the window; the check then
    // expects one delivery carrying the newest value, 10000 of 10000.
    using var stress=new UpdaterProgress(window.Dispatcher,p=>{events.Add("progress");report.Report(p);});
    Task.Run(()=>{for(var i=1;i<=10000;i++)stress.Report(new("正在准备完整新版",i,10000));}).GetAwaiter().GetResult();
    Pump();
    Expect(events.IndexOf("paint")<events.IndexOf("progress")&&events.IndexOf("input")<events.IndexOf("progress"),"Painting and input run before a burst of ten thousand background progress reports");
    Expect(events.Count(e=>e=="progress")==1&&window.progress.Value==100&&window.state.Text.Contains("10,000"),"Progress burst displays the newest value without flooding the dispatcher");
    Capture("release-preparing");
    // Sent after the reporter is disposed; the assertion after the pump checks that it cannot
    // replace the next stage's text.
    report.Report(new("stale notification",1,2));
   }
   window.state.Text="下载完成";Pump();
   // This holds because the reporter callback returns early once busy is false, and because the
   // disposed reporter does not change the text either.
   Expect(window.state.Text=="下载完成","A completed operation cannot overwrite the next stage with queued old progress");
   window.busy=false;
   // Setting Sequence to 1 matches the installed sequence, so Refresh's rule "available sequence
   // greater than current" fails and install stays disabled.
   window.SetAvailable(available with{Manifest=available.Manifest with{Sequence=1}});window.Refresh();
   Expect(!window.install.IsEnabled&&window.state.Text.Contains("没有下载任务"),"Up-to-date installation does not offer installation or imply a download");
   window.SetAvailable(null);window.Refresh();
   Expect(!window.install.IsEnabled&&window.notes.Text.Length==0,"Empty feed clears stale notes and disables online action");
   // The meter reads time from the seconds variable, so elapsed time is controlled exactly.
   double seconds=0;var timedMeter=new DownloadMeter(()=>seconds);
   // Worked example: a total of 10 MiB, with 4 MiB received after 2 s, gives 2 MiB/s, and the
   // remaining 6 MiB at that speed gives an ETA of 3 s.
   timedMeter.Reset(10*1024*1024);seconds=2;timedMeter.Observe(4*1024*1024);
   var sample=timedMeter.Sample();
   Expect(sample.BytesPerSecond==2*1024*1024&&sample.EtaSeconds==3,"Speed and ETA use transferred bytes over elapsed time");
   // No new bytes for four more seconds must drop the speed to 0 and the ETA to null rather than
   // keep the old figures.
   seconds=6;sample=timedMeter.Sample();
   Expect(sample.BytesPerSecond==0&&sample.EtaSeconds==null,"A stalled download clears stale speed and ETA");
   seconds=15;
   Expect(timedMeter.Describe().Contains("未收到数据"),"Waiting for data is explicit instead of appearing frozen");
   // A new total with Received back at 0 is the same reset ProgressReporter makes when the total
   // changes or the byte count goes backwards.
   timedMeter.Reset(20*1024*1024);
   Expect(timedMeter.Received==0&&timedMeter.Sample().BytesPerSecond==0,"Retry or full fallback resets the previous transfer measurements");
   window.SetAvailable(available);
   window.busy=true;
   using(var report=window.ProgressReporter())
   {
    // 1 MiB of 10 MiB flagged as a download starts the meter and the timer, and sets the bar to
    // 10.
    report.Report(new("正在下载更新",1024*1024,10*1024*1024,true));Pump();
    Expect(window.transferInfo.Text.Contains("MiB")&&window.transferInfo.Text.Contains("/s")&&window.transferInfo.Text.Contains("预计剩余"),"Download UI shows bytes, speed and remaining time");
    // Total 0 is not a download, so the transfer display stops; the stage text contains 差分不可用,
    // which forces the full-package line.
    report.Report(new("差分不可用，正在改用全量包",0,0));Pump();
    Expect(window.packageInfo.Text.Contains("全量包")&&!window.transferring,"Full fallback updates package information and ends old speed display");
   }
   window.busy=false;
   int attempts=0;
   // The first attempt throws an IOException, so Run stores a retry closure; the second attempt,
   // made through the retry button, succeeds.
   window.Run(_=>++attempts==1?Task.FromException(new IOException("test connection interrupted")):Task.CompletedTask,"重新下载").GetAwaiter().GetResult();
   Expect(window.retry.Visibility==Visibility.Visible&&window.errorInfo.Text.Contains("interrupted")&&!window.install.IsEnabled,"Failure exposes actionable retry and error details without enabling stale installation");
   window.retry.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
   Expect(attempts==2&&window.retry.Visibility==Visibility.Collapsed&&window.errorInfo.Text.Length==0,"Retry button actually repeats the failed operation and clears stale errors on success");
   // A pre-cancelled token makes the action throw OperationCanceledException, which takes Run's
   // cancellation branch.
   window.Run(_=>Task.FromCanceled(new CancellationToken(true)),"重试更新").GetAwaiter().GetResult();
   Expect(window.state.Text.Contains("已取消")&&window.retry.Visibility==Visibility.Visible&&!window.transferTimer.IsEnabled,"Cancellation permits retry and stops live transfer timers");
   window.SelectInstallation(release);
   Expect(window.retryAction==null&&window.errorInfo.Text.Length==0,"Changing target discards retry actions from the previous installation");
   Capture("retry-cleared");
  }
  catch(Exception caught){Expect(false,caught.ToString());}
  finally{window.busy=false;window.Close();app.Shutdown();}
  File.WriteAllLines(Path.Combine(directory,"checks.txt"),checks);
  return checks.Any(c=>c.StartsWith("FAIL:",StringComparison.Ordinal))?1:0;
 }
 /// <summary>
 /// autoInstall makes the first check go straight to Install when a non-development update is
 /// offered; review stops the automatic check on first render; updates replaces the default GitHub
 /// client and is disposed with the window.
 /// </summary>
 internal UpdaterWindow(string installation,bool autoInstall=false,bool review=false,GithubUpdates? updates=null)
 {
  // This DispatcherTimer constructor starts the timer right away, so it is stopped at once and
  // runs only while a download is reporting.
  transferTimer=new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(400),System.Windows.Threading.DispatcherPriority.Background,(_,_)=>RefreshTransfer(),Dispatcher);transferTimer.Stop();
  this.installation=installation;this.autoInstall=autoInstall;this.review=review;
  github=updates??new();Title="MitaFen 更新器";Width=800;Height=740;MinWidth=660;MinHeight=680;WindowStartupLocation=WindowStartupLocation.CenterScreen;
  Icon=System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/MitaFen.Updater;component/Assets/app.ico"));DesktopUiTheme.Apply(this);
  var root=new Grid{Margin=new(26)};root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});root.RowDefinitions.Add(new(){Height=GridLength.Auto});Content=root;
  var top=new StackPanel{};var heading=DesktopUiTheme.Text("应用更新",26,false);heading.FontWeight=FontWeights.SemiBold;heading.Margin=new(0,0,0,14);top.Children.Add(heading);top.Children.Add(version);target.Margin=new(0,6,0,6);top.Children.Add(target);
  packageInfo.TextWrapping=TextWrapping.Wrap;packageInfo.Margin=new(0,0,0,12);top.Children.Add(packageInfo);
  path.TextWrapping=TextWrapping.Wrap;top.Children.Add(path);choose.HorizontalAlignment=HorizontalAlignment.Left;choose.Margin=new(0,10,0,18);top.Children.Add(choose);root.Children.Add(top);
  var notesHost=new Grid();notesHost.RowDefinitions.Add(new(){Height=GridLength.Auto});notesHost.RowDefinitions.Add(new());
  notesHost.Children.Add(DesktopUiTheme.Text("更新内容",16));Grid.SetRow(notes,1);notes.Margin=new(0,12,0,0);notesHost.Children.Add(notes);var notesCard=DesktopUiTheme.Card(notesHost);Grid.SetRow(notesCard,1);root.Children.Add(notesCard);
  var bottom=new StackPanel{};Grid.SetRow(bottom,2);root.Children.Add(bottom);
  state.TextWrapping=TextWrapping.Wrap;transferInfo.TextWrapping=TextWrapping.Wrap;transferInfo.Margin=new(0,6,0,0);
  bottom.Children.Add(progress);bottom.Children.Add(state);bottom.Children.Add(transferInfo);bottom.Children.Add(errorInfo);var actions=new WrapPanel{Margin=new(0,16,0,0)};foreach(var action in new[]{install,retry,check,import,cancel,recover}){action.Margin=new(0,0,8,8);actions.Children.Add(action);}bottom.Children.Add(actions);
  var links=new WrapPanel();var release=DesktopUiTheme.Action("GitHub 发布页面");release.Click+=(_,_)=>Process.Start(new ProcessStartInfo(GithubUpdates.ReleasesPage){UseShellExecute=true});links.Children.Add(release);
  // Opens the update work directory and creates it first, so the shell has a folder to open even
  // before any update has run.
  var log=DesktopUiTheme.Action("更新日志");log.Margin=new(8,0,0,0);log.Click+=(_,_)=>{var directory=UpdatePaths.Work(this.installation);Directory.CreateDirectory(directory);Process.Start(new ProcessStartInfo(directory){UseShellExecute=true});};links.Children.Add(log);
  // downloadedPackage is only set after a verified download, so the button opens the folder of a
  // checked full package.
  openDownload.Margin=new(8,0,0,0);openDownload.Click+=(_,_)=>{if(downloadedPackage!=null)Process.Start(new ProcessStartInfo(System.IO.Path.GetDirectoryName(downloadedPackage)!){UseShellExecute=true});};links.Children.Add(openDownload);
  bottom.Children.Add(links);
  check.Click+=async(_,_)=>await Check();import.Click+=async(_,_)=>await Import();
  // On a development installation the main button only downloads; installing needs a release
  // directory. Cancel just signals the token, and Run's finally resets the buttons when the
  // operation ends.
  install.Click+=async(_,_)=>{if(UpdateJson.Installed(this.installation).Development)await Download();else await Install();};cancel.Click+=(_,_)=>{cancellation?.Cancel();cancel.IsEnabled=false;state.Text="正在取消，请稍候…";};
  retry.Click+=async(_,_)=>{if(!busy&&retryAction!=null)await retryAction();};
  recover.Click+=async(_,_)=>await Recover();
  // A folder without MitaFen.Overlay.exe is refused, and the current installation and its state
  // are kept.
  choose.Click+=async(_,_)=>{var dialog=new Microsoft.Win32.OpenFolderDialog{Title="选择包含 MitaFen.Overlay.exe 的发行版目录"};if(dialog.ShowDialog(this)!=true)return;
   if(!File.Exists(System.IO.Path.Combine(dialog.FolderName,"MitaFen.Overlay.exe"))){state.Text="该目录不是 MitaFen 安装目录。";return;}SelectInstallation(dialog.FolderName);await Check();};
  // Closing while busy is deferred: the token is cancelled and closeAfterCancel makes Run's
  // finally call Close once the operation has unwound.
  Closing+=(_,e)=>{if(busy){closeAfterCancel=true;cancellation?.Cancel();e.Cancel=true;state.Text="正在取消，请稍候…";}};
  // Disposes the GitHub client even when it was passed in by the caller.
  Closed+=(_,_)=>{transferTimer.Stop();github.Dispose();};
  ContentRendered+=async(_,_)=>
  {
   // started keeps the automatic check to a single run for this window.
   if(this.review||started)return;started=true;await Check();
   // Auto-install goes ahead only when the check left an installable update, with no failure
   // waiting for retry and a release installation.
   if(this.autoInstall&&available!=null&&install.IsEnabled&&retryAction==null&&!UpdateJson.Installed(this.installation).Development)await Install();
  };
  Refresh();
 }
 /// <summary>
 /// Recomputes the controls from the current fields and the on-disk state each time; every
 /// operation calls it at start and end.
 /// </summary>
 void Refresh()
 {
  // Installed data and the pending-transaction flag are read from disk on every call, so a change
  // made by another process shows up at the next refresh.
  var current=UpdateJson.Installed(installation);version.Text="当前版本  "+current.Version;path.Text=installation;var pending=UpdateTransaction.Pending(installation);
  install.Content=current.Development?"下载全量包":"更新并重启";
  // Install needs: not busy, no pending transaction, no error shown, and either any available
  // release (development) or an imported ZIP or an online update with a higher sequence. Example:
  // installed sequence 1 with available sequence 2 enables it; 1 against 1 does not.
  install.IsEnabled=!busy&&!pending&&errorInfo.Text.Length==0&&(current.Development?available!=null:(localManifest!=null||available!=null&&available.Manifest.Sequence>current.Sequence));
  check.IsEnabled=choose.IsEnabled=!busy;
  import.IsEnabled=!busy&&!current.Development&&!pending;import.ToolTip=current.Development?"本地导入用于发行版目录。开发版请先下载全量包，或选择发行版目录。":"选择官方签名的全量 ZIP。";
  // Once cancellation is requested the cancel button stays visible but disabled until Run
  // finishes.
  cancel.Visibility=busy?Visibility.Visible:Visibility.Collapsed;cancel.IsEnabled=busy&&cancellation?.IsCancellationRequested!=true;
  retry.Visibility=!busy&&retryAction!=null?Visibility.Visible:Visibility.Collapsed;retry.IsEnabled=!busy;
  progress.Visibility=busy?Visibility.Visible:Visibility.Collapsed;
  openDownload.Visibility=downloadedPackage!=null&&File.Exists(downloadedPackage)?Visibility.Visible:Visibility.Collapsed;
  recover.Visibility=pending?Visibility.Visible:Visibility.Collapsed;recover.IsEnabled=!busy;
  transferInfo.Visibility=transferInfo.Text.Length>0?Visibility.Visible:Visibility.Collapsed;errorInfo.Visibility=errorInfo.Text.Length>0?Visibility.Visible:Visibility.Collapsed;
  // A pending transaction overrides the state line unless an error is shown, so the failure text
  // is kept.
  if(pending&&!busy&&errorInfo.Text.Length==0)state.Text="上次更新尚未完成，请先恢复后再更新。";
  // For development installations the target line is rebuilt on every refresh and replaces what
  // SetAvailable wrote.
  if(current.Development)target.Text=(available!=null?"可用发行版  "+available.Manifest.Version+"\n":"")+"当前为开发版：可下载全量包；安装更新请先选择发行版目录。";
 }
 void SelectInstallation(string directory)
 {
  // Switching the directory drops everything tied to the old one (selection, downloaded file,
  // retry action, error, notes and transfer display) so nothing stale can be installed or retried.
  installation=UpdatePaths.Root(directory);available=null;onlinePlan=null;localZip=null;localManifest=null;downloadedPackage=null;retryAction=null;errorInfo.Clear();packageInfo.Text=transferInfo.Text="";StopTransfer();target.Text="检查在线版本，或导入全量 ZIP。";notes.Clear();state.Text="安装目录已切换，尚未检查更新。";progress.Value=0;Refresh();
 }
 /// <summary>
 /// Single entry point for operations: runs action with a fresh token and turns its outcome into UI
 /// state. retryLabel picks both the retry caption and the failure message; retryOverride replaces
 /// the default retry, which reruns the same action.
 /// </summary>
 async Task Run(Func<CancellationToken,Task> action,string retryLabel="重试",Func<Task>? retryOverride=null)
 {
  // A call made while busy returns at once without queuing. The old error and retry are cleared
  // before the action starts, so after a success none of them remain.
  if(busy)return;busy=true;cancellation=new();retryAction=null;errorInfo.Clear();transferInfo.Text="";progress.Value=0;progress.IsIndeterminate=true;Refresh();
  // Cancellation shows no error text, so install can still be enabled, yet a retry is still
  // offered.
  try{await action(cancellation.Token);}catch(OperationCanceledException){state.Text="已取消，已安装程序未改变。可点击按钮重新尝试。";retry.Content=retryLabel;retryAction=retryOverride??(()=>Run(action,retryLabel,retryOverride));}catch(Exception caught)
  {
   // TimeoutException, from Check's 30 s limit, takes precedence; otherwise the message is chosen
   // by comparing retryLabel with the check and download labels.
   state.Text=caught is TimeoutException?"连接超时，可重试。":retryLabel=="重新检查"?"检查更新失败，可重新检查。":retryLabel=="重新下载"?"下载未完成，可重新下载。":"操作未完成，请查看原因后重试。";
   // An HttpRequestException with a status code shows that numeric code; one without a code is
   // reported as a connection failure; any other exception shows its own message.
   errorInfo.Text=caught is HttpRequestException http?(http.StatusCode is {} statusCode?$"GitHub 请求失败（HTTP {(int)statusCode}）。请稍后重试，或检查网络和系统代理。":"无法连接 GitHub。请检查网络和系统代理后重试。"):caught.Message;
   if(retryLabel=="重新检查")packageInfo.Text="来源：GitHub Releases · 获取版本信息失败";
   retry.Content=retryLabel;retryAction=retryOverride??(()=>Run(action,retryLabel,retryOverride));
   // If the failure left a pending transaction, retry switches to recovery, because Install
   // refuses to run until it is recovered.
   if(UpdateTransaction.Pending(installation)){retry.Content="重试恢复";retryAction=Recover;}
   // Error details are written to ui-error.json in the work directory; a failure to write is
   // ignored so it cannot hide the original error.
   try{UpdateJson.Write(Path.Combine(UpdatePaths.Work(installation),"ui-error.json"),new{Time=DateTimeOffset.Now,caught.Message,Error=caught.ToString()});}catch{}
  }
  finally{StopTransfer();busy=false;cancellation.Dispose();cancellation=null;progress.IsIndeterminate=false;Refresh();if(closeAfterCancel)Close();}
 }
 /// <summary>
 /// Clears every previous selection before the request, so a failed check leaves nothing
 /// installable. The linked source adds a 30 s limit on top of the user's cancel token.
 /// </summary>
 Task Check()=>Run(async token=>{state.Text="正在读取 GitHub Releases 列表…";progress.IsIndeterminate=true;available=null;onlinePlan=null;localZip=null;localManifest=null;packageInfo.Text="来源：GitHub Releases · 正在获取版本信息";using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(30));try{
   // Only the timeout's own cancellation becomes TimeoutException; a user cancel passes through
   // unchanged as OperationCanceledException. A plan is only requested when a release was found.
   var update=await github.CheckAsync("alpha",timeout.Token);OnlineUpdatePlan? plan=update==null?null:await github.PlanOnlineAsync(update,UpdateJson.Installed(installation),timeout.Token);SetAvailable(update,plan);}catch(OperationCanceledException)when(!token.IsCancellationRequested){throw new TimeoutException("检查更新超时，尚未开始下载。请稍后重试。");}},"重新检查");
 /// <summary>
 /// Holds the update lock for the whole recovery and runs it on a pool thread so the window stays
 /// responsive.
 /// </summary>
 Task Recover()=>Run(async token=>{state.Text="正在恢复上次未完成的更新…";using var updateLock=UpdateTransaction.Acquire(installation);await Task.Run(()=>new UpdateTransaction(UpdateTrust.Production,new WindowsUpdateLifecycle()).RecoverAsync(installation,token),token);state.Text="已恢复旧版，可重新检查更新。";},"重试恢复");
 /// <summary>
 /// Installs an online result (or null for none) and writes the target, notes, package line and
 /// state text; the test calls it directly with a hand-built plan.
 /// </summary>
 void SetAvailable(AvailableUpdate? update,OnlineUpdatePlan? plan=null)
 {
  available=update;onlinePlan=plan;var current=UpdateJson.Installed(installation);
  if(available==null){state.Text="尚无兼容更新包。";target.Text="没有可用的发行版本。";packageInfo.Text="来源：GitHub Releases";notes.Text="";return;}
  target.Text="可用版本  "+available.Manifest.Version;notes.Text=ReadableNotes(available.Notes);SetPackageInfo();
  // For release installations the delta/full wording comes from the plan when one exists,
  // otherwise from GithubUpdates.UseDelta on the installed build and the manifest.
  state.Text=current.Development?"尚未下载。点击“下载全量包”自动下载；下载不会修改开发版。":available.Manifest.Sequence>current.Sequence?"尚未下载。点击“更新并重启”开始"+((onlinePlan?.IsDelta??GithubUpdates.UseDelta(current,available.Manifest))?"差分":"全量")+"更新。":"当前已是最新版本，没有下载任务。";
 }
 /// <summary>
 /// Describes what will be downloaded; forceFull is used when a delta is reported unavailable
 /// during preparation.
 /// </summary>
 void SetPackageInfo(bool forceFull=false)
 {
  if(available==null)return;var current=UpdateJson.Installed(installation);
  // A delta chain of two or more steps is shown as a step count and total size; a single step
  // falls through to the single-package line.
  if(!forceFull&&onlinePlan is{IsDelta:true,Steps:{Count:>1} steps})
  {
   packageInfo.Text="来源：GitHub Releases · "+string.Format("差分更新链：共 {0} 个包 ({1})",steps.Count,DownloadMeter.Size(onlinePlan.DownloadBytes));
   return;
  }
  // Development installations always use the full package, whatever the plan says.
  var useDelta=!forceFull&&!current.Development&&(onlinePlan?.IsDelta??GithubUpdates.UseDelta(current,available.Manifest));
  var package=useDelta?available.Manifest.Delta:available.Manifest.Full;
  packageInfo.Text="来源：GitHub Releases · "+(useDelta?"差分包":"全量包")+" · "+DownloadMeter.Size(package.Length);
 }
 /// <summary>
 /// Turns Markdown notes into plain text. Example: "# 更新说明\n- **独立更新器**：`updater`" becomes "更新说明\n•
 /// 独立更新器：updater".
 /// </summary>
 static string ReadableNotes(string markdown)
 {
  // (?m) makes ^ match at each line start, so each heading marker of one to six # followed by
  // whitespace is removed.
  var lines=System.Text.RegularExpressions.Regex.Replace(markdown,@"(?m)^#{1,6}\s+","");
  lines=System.Text.RegularExpressions.Regex.Replace(lines,@"(?m)^\s*[-*]\s+","• ");
  return lines.Replace("**","").Replace("`","");
 }
 /// <summary>
 /// Returns a reporter whose callback runs on this window's dispatcher; the caller disposes it when
 /// the stage ends.
 /// </summary>
 UpdaterProgress ProgressReporter()
 {
  meter.Reset(0);
  return new UpdaterProgress(Dispatcher,p=>{
   // Reports that arrive after Run has cleared busy are dropped, so a finished stage cannot
   // overwrite later text. A Total of 0 switches the bar to indeterminate.
   if(!busy)return;progress.IsIndeterminate=p.Total==0;
   if(p.Total>0)progress.Value=p.Completed*100.0/p.Total;
   if(p.IsDownload)
   {
    // A new total or a count going backwards means a new transfer (retry or full fallback), so the
    // meter starts over; otherwise the bytes are added to the current measurement.
    if(meter.Total!=p.Total||p.Completed<meter.Received)meter.Reset(p.Total);
    transferring=true;transferTimer.Start();meter.Observe(p.Completed);RefreshTransfer();
   }
   else
   {
    // A non-download stage replaces the live speed line with the meter summary and then clears it.
    StopTransfer();transferInfo.Text="";transferInfo.Visibility=Visibility.Collapsed;
   }
   if(p.Stage.Contains("差分不可用",StringComparison.Ordinal))SetPackageInfo(forceFull:true);
   // Downloads show a percentage, other stages a count. Example: 1,048,576 of 10,485,760 download
   // bytes shows " · 10%"; 10,000 of 10,000 preparation steps shows " · 10,000 / 10,000".
   state.Text=p.Stage+(p.Total>0?p.IsDownload?$" · {progress.Value:N0}%":$" · {p.Completed:N0} / {p.Total:N0}":"");
  });
 }
 /// <summary>
 /// Timer tick: shows the meter's current description; does nothing once the transfer has stopped.
 /// </summary>
 void RefreshTransfer(){if(!transferring)return;transferInfo.Text=meter.Describe();transferInfo.Visibility=Visibility.Visible;}
 /// <summary>
 /// Leaves the meter summary visible after a transfer ends, so the final size and time stay on
 /// screen.
 /// </summary>
 void StopTransfer(){transferTimer.Stop();if(transferring){transferInfo.Text=meter.Summary();transferInfo.Visibility=Visibility.Visible;}transferring=false;}
 async Task Download()
 {
  // Nothing is started without a checked release; the inner throw covers available being cleared
  // before the action runs.
  if(available==null)return;
  await Run(async token=>{var update=available??throw new InvalidOperationException("请先检查发行版本。");
   // SafeFile builds the target path under work/downloads from the package name in the manifest;
   // the previous download is forgotten until the new one passes verification.
   var destination=UpdatePaths.SafeFile(Path.Combine(UpdatePaths.Work(installation),"downloads"),update.Manifest.Full.Name);downloadedPackage=null;
   state.Text="正在连接 GitHub，准备下载全量包…";
   using(var report=ProgressReporter())await github.DownloadAsync(update.FullUrl,update.Manifest.Full,destination,report,token);
   state.Text="正在验证全量包签名…";var inspected=await Task.Run(()=>new UpdatePackage(UpdateTrust.Production).Inspect(destination,local:true),token);
   // A package whose build id or sequence differs from the release manifest is rejected even if
   // its inspection succeeded.
   if(inspected.BuildId!=update.Manifest.BuildId||inspected.Sequence!=update.Manifest.Sequence)throw new InvalidDataException("下载包与发布清单不一致。");
   downloadedPackage=destination;
   state.Text="下载完成："+System.IO.Path.GetFileName(downloadedPackage)+"。尚未安装，开发版未改变。";
  },"重新下载");
 }
 /// <summary>
 /// The file dialog opens before Run, so cancelling the dialog leaves busy and the current state
 /// untouched.
 /// </summary>
 async Task Import()
 {var dialog=new Microsoft.Win32.OpenFileDialog{Title="导入 MitaFen 全量更新包",Filter="全量更新包 (*.zip)|*.zip",CheckFileExists=true};if(dialog.ShowDialog(this)!=true)return;
  Func<PackageManifest> inspect=()=>new UpdatePackage(UpdateTrust.Production).Inspect(dialog.FileName,local:true);
  // Inspection runs on a pool thread; the import only counts once it succeeds and the sequence
  // check passes.
  await Run(async token=>{var inspected=await Task.Run(inspect,token);
   // Equal or lower sequences are refused, so reinstalling the same build or downgrading is not
   // possible through import.
   if(inspected.Sequence<=UpdateJson.Installed(installation).Sequence)throw new InvalidOperationException("所选包不是更新的构建。");
   // A successful import replaces any online selection, so Install will take the localZip branch.
   localZip=dialog.FileName;localManifest=inspected;available=null;onlinePlan=null;target.Text="本地全量包  "+inspected.Version;packageInfo.Text="来源：本地 ZIP · 全量包 · "+DownloadMeter.Size(new FileInfo(localZip).Length);notes.Text="文件："+System.IO.Path.GetFileName(localZip)+"\n\n签名已验证。安装前将校验全部文件，并保留失败回滚所需的旧版。";state.Text="全量包已导入，点击“更新并重启”安装。";
  },"重新选择 ZIP",()=>Import());
 }
 /// <summary>
 /// Installs in order: take the lock, refuse a pending transaction, clean the old work folders,
 /// prepare the stage, and only then hand off to the worker process and close.
 /// </summary>
 Task Install()=>Run(async token=>{
   using var updateLock=UpdateTransaction.Acquire(installation);
   // A pending transaction must be recovered first; the error makes Run offer "重试恢复".
   var work=UpdatePaths.Work(installation);if(UpdateTransaction.Pending(installation))throw new IOException("请先恢复上次未完成的更新。");
   state.Text="正在清理上次更新的临时文件…";await Task.Run(()=>{
    // The cancel token is checked between folders, so a cancel stops the cleanup before the next
    // delete.
    foreach(var name in new[]{"stage","backup","configuration","failed"})
    {token.ThrowIfCancellationRequested();var directory=System.IO.Path.Combine(work,name);if(Directory.Exists(directory))UpdatePaths.DeleteTree(directory,work);}
   },token);
   state.Text="正在准备更新，尚未替换已安装程序…";
   using(var report=ProgressReporter())
   {
    // A local ZIP takes priority over an online selection; preparation runs on a pool thread.
    if(localZip!=null)await Task.Run(()=>new UpdatePackage(UpdateTrust.Production).Prepare(localZip,installation,System.IO.Path.Combine(work,"stage"),local:true,report,token),token);
    else if(available!=null)await github.PrepareOnlineAsync(available,installation,work,report,token,onlinePlan);
    else throw new InvalidOperationException("请先选择更新。");
   }
   // A cancel that comes in after preparation finished still stops before the worker is launched.
   token.ThrowIfCancellationRequested();
   state.Text="已准备新版，正在交接安装…";Program.LaunchWorker(installation);
   // busy is cleared before Close so the Closing handler lets the window close instead of
   // cancelling.
   busy=false;Close();
  },"重试更新");
 /// <summary>
 /// Fills the controls with fixed sample text for "download", "waiting", "error" or "complete"; any
 /// other name shows the ready state. Update fields are not changed, and a later Refresh overwrites
 /// the sample text.
 /// </summary>
 internal void ReviewState(string name)
 {
  version.Text="当前版本  Alpha143";target.Text="可用版本  Alpha145";packageInfo.Text="来源：GitHub Releases · 全量包 · 24.8 MiB";
  notes.Text="改进工作区交互和窗口显示。\n\n新增独立更新器，支持 GitHub 差分与全量更新、本地全量 ZIP 导入，以及更新器自身更新。";
  state.Text=name=="download"?"正在下载更新 · 50%":name=="waiting"?"正在连接 GitHub，等待下载响应… · 0%":name=="error"?"操作未完成，请查看原因后重试。":name=="complete"?"下载完成。尚未安装，可打开下载目录查看全量包。":"尚未下载。点击“更新并重启”开始全量更新。";
  transferInfo.Text=name=="download"?"12.4 MiB / 24.8 MiB · 1.8 MiB/s · 预计剩余 7秒":name=="waiting"?"0 B / 24.8 MiB · 0 B/s · 预计剩余 — · 已 12 秒未收到数据，可取消后重试":name=="error"?"已下载 12.4 MiB / 24.8 MiB · 用时 9秒":"";transferInfo.Visibility=transferInfo.Text.Length>0?Visibility.Visible:Visibility.Collapsed;
  errorInfo.Text=name=="error"?"网络连接中断，下载未完成。请检查系统代理或网络后重新下载；也可以导入已下载的全量 ZIP。":"";errorInfo.Visibility=name=="error"?Visibility.Visible:Visibility.Collapsed;
  retry.Content="重新下载";retry.Visibility=name=="error"?Visibility.Visible:Visibility.Collapsed;
  progress.Value=name=="download"?50:0;
  progress.Visibility=name is "download" or "waiting"?Visibility.Visible:Visibility.Collapsed;
  // Install is disabled while the sample shows a transfer or an error, matching Refresh's rule for
  // busy or failed states.
  install.IsEnabled=name is not "download" and not "waiting" and not "error";
  cancel.Visibility=name=="download"||name=="waiting"?Visibility.Visible:Visibility.Collapsed;
  check.IsEnabled=import.IsEnabled=choose.IsEnabled=name is not"download" and not "waiting";
  cancel.IsEnabled=name=="download"||name=="waiting";
 }
}
