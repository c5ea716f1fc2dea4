/*
 * Dispatches on the command line to run the updater in one of several modes. With no recognised
 * mode it checks the installation folder, takes a named mutex for that folder and opens the
 * updater window. --install-local prepares a package into the work folder's stage directory, then
 * LaunchWorker copies the updater's own files to a fresh temporary folder and starts that copy
 * with --apply. The copy waits for the update lock and runs the transaction, headless or behind a
 * progress window. Progress and failures are written as JSON files in the work folder.
 */
namespace MitaFen.Updater;

using System.Diagnostics;
using System.IO;
using MitaFen.Overlay;
using MitaFen.UpdateCore;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        RenderOptions.ProcessRenderMode=RenderMode.SoftwareOnly;
        // The installation is the second argument whenever the first starts with "--"; otherwise
        // it is the parent of the executable's folder. For example, "--review D:\X" uses D:\X, and
        // no arguments use BaseDirectory\.. . The full path matters because the mutex name hashes
        // this exact string.
        var installation=Path.GetFullPath(args.Length>=2&&args[0].StartsWith("--",StringComparison.Ordinal)?args[1]:Path.Combine(AppContext.BaseDirectory,".."));
        try
        {
            if(args.Length==2&&args[0]=="--apply")
            {
                // In headless mode no window is shown, and Apply's status becomes the exit code.
                if(Environment.GetEnvironmentVariable("VRDH_UPDATER_HEADLESS")=="1")
                {
                    return Apply(installation).GetAwaiter().GetResult();
                }
                return RunInstaller(installation);
            }
            if(args.Length==3&&args[0]=="--install-local")
            {
                // The worker started by LaunchWorker inherits this process's environment, so it
                // also runs Apply headless.
                Environment.SetEnvironmentVariable("VRDH_UPDATER_HEADLESS","1");
                // The lock is released when Main returns after LaunchWorker, and the worker keeps
                // retrying its own Acquire until then.
                using var staged=UpdateTransaction.Acquire(installation);
                if(UpdateTransaction.Pending(installation))
                    throw new IOException("请先在更新器中恢复未完成的事务。");
                var staging=Path.Combine(UpdatePaths.Work(installation),"stage");
                // A stage folder left by an earlier run is removed before the new package is
                // prepared.
                if(Directory.Exists(staging))
                    UpdatePaths.DeleteTree(staging,UpdatePaths.Work(installation));
                new UpdatePackage(UpdateTrust.Production).Prepare(args[2],installation,staging,true);
                LaunchWorker(installation);
                return 0;
            }
            if(args.Length==2&&args[0]=="--review")
                return UpdaterReview.Run(args[1]);
            if(args.Length==2&&args[0]=="--interaction-check")
                return UpdaterWindow.CheckInteractions(args[1]);
            if(args.Length==3&&args[0]=="--workflow-check")
                return UpdaterWorkflowCheck.Run(args[1],args[2]);
            UpdatePaths.NoLinks(installation);
            // A folder without the overlay executable is still accepted when a transaction is
            // pending, so an interrupted update can be recovered.
            if(!File.Exists(Path.Combine(installation,"MitaFen.Overlay.exe"))&&!UpdateTransaction.Pending(installation))
                throw new InvalidOperationException("请选择有效的 MitaFen 安装目录。");
            // The name uses the first 24 hex digits (12 bytes) of SHA-256 over the upper-cased
            // path, so paths that differ only in case share one updater instance.
            using var mutex=new Mutex(true,"Local\\MitaFen.Updater."+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installation.ToUpperInvariant()))).Substring(0,24),out var created);
            if(!created)
            {
                _=MessageBox.Show("该安装目录的更新器已经打开。","MitaFen 更新器");
                return 0;
            }
            // "--install" may appear anywhere among the arguments.
            _=new Application().Run(new UpdaterWindow(installation,args.Contains("--install")));
            return 0;
        }
        catch(Exception exception)
        {
            _=MessageBox.Show(exception.Message,"MitaFen 更新器",MessageBoxButton.OK,MessageBoxImage.Error);
            return 1;
        }
    }

    private static int RunInstaller(string installation)
    {
        var app=new Application();
        var window=new Window{Title="MitaFen 更新器",Width=600,Height=300,
            ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterScreen};
        DesktopUiTheme.Apply(window);
        var panel=new StackPanel{Margin=new Thickness(28)};
        panel.Children.Add(DesktopUiTheme.Text("正在安装更新",22,false));
        var message=DesktopUiTheme.Text("正在交接安装，请稍候…",14,true);
        message.Margin=new Thickness(0,18,0,16);
        panel.Children.Add(message);
        var bar=new ProgressBar{IsIndeterminate=true,Height=5};
        panel.Children.Add(bar);
        var actions=new WrapPanel{Margin=new Thickness(0,18,0,0),Visibility=Visibility.Collapsed};
        var retry=DesktopUiTheme.Action("返回更新器重试");
        var close=DesktopUiTheme.Action("关闭",primary:false);
        close.Margin=new Thickness(8,0,0,0);
        actions.Children.Add(retry);
        actions.Children.Add(close);
        panel.Children.Add(actions);
        window.Content=panel;
        // Until finished is set, Closing is cancelled, so the user cannot close the window while
        // Apply is running.
        var finished=false;
        retry.Click+=(_,_)=>
        {
            // The updater window opens before this one closes, which keeps the application
            // running.
            new UpdaterWindow(installation).Show();
            finished=true;
            window.Close();
        };
        close.Click+=(_,_)=>
        {
            finished=true;
            app.Shutdown(1);
        };
        window.Closing+=(_,e)=>e.Cancel=!finished;
        var started=false;
        window.ContentRendered+=async(_,_)=>
        {
            // The guard makes sure Apply starts only once, even if ContentRendered is raised
            // again.
            if(started)
                return;
            started=true;
            using var progress=new UpdaterProgress(window.Dispatcher,p=>message.Text=p.Stage);
            var status=await Apply(installation,progress);
            if(status==0)
            {
                finished=true;
                app.Shutdown(0);
                return;
            }
            // On failure the bar stops spinning and a generic message is shown, which result.json
            // may then replace.
            bar.IsIndeterminate=false;
            message.Text="更新未完成。可返回更新器查看原因、恢复或重新尝试。";
            try
            {
                // This reads the result.json that Apply's catch block writes; if it is missing or
                // has no message, the empty catch keeps the generic text.
                var result=UpdateJson.Read<System.Text.Json.JsonElement>(
                    Path.Combine(UpdatePaths.Work(installation),"result.json"));
                message.Text=result.GetProperty("message").GetString()??message.Text;
            }
            catch
            {
            }
            actions.Visibility=Visibility.Visible;
            // Setting finished only after the buttons appear lets the user close the window at
            // this point.
            finished=true;
        };
        return app.Run(window);
    }

    private static async Task<int> Apply(string installation,
        IProgress<UpdateProgress>? view=null)
    {
        var work=UpdatePaths.Work(installation);
        try
        {
            IDisposable? updateLock=null;
            // The loop waits up to 100 × 200 ms, about 20 seconds, for the launching process to
            // release the lock; IOException is treated as "still held".
            for(var attempt=0;attempt<100&&updateLock==null;attempt++)
            {
                try{updateLock=UpdateTransaction.Acquire(installation);}
                catch(IOException){await Task.Delay(200);}
            }
            using(updateLock??throw new IOException("更新器未能退出，安装未执行。"))
            {
                // The isolated user-data root is used only when both the isolation and headless
                // variables are "1"; otherwise the transaction gets null.
                var changeRoot=Environment.GetEnvironmentVariable("VRDH_UPDATER_ISOLATED_CHECK")=="1"&&
                    Environment.GetEnvironmentVariable("VRDH_UPDATER_HEADLESS")=="1"
                    ? Path.Combine(work,"isolated-user-data")
                    : null;
                var transaction=new UpdateTransaction(UpdateTrust.Production,new WindowsUpdateLifecycle(),
                    changeRoot);
                var progress=new InstallProgress(work,view);
                // Task.Run moves the transaction off the dispatcher thread, so the progress window
                // stays responsive.
                await Task.Run(()=>transaction.ApplyAsync(installation,progress));
            }
            return 0;
        }
        catch(Exception exception)
        {
            // Any failure, including the lock timeout, is recorded with its message and full
            // exception text, and the method returns 1.
            UpdateJson.Write(Path.Combine(work,"result.json"),
                new{Succeeded=false,message=exception.Message,detail=exception.ToString()});
            return 1;
        }
    }

    /// <summary>
    /// Every report is written to progress.json first and then passed on to the optional view.
    /// </summary>
    private sealed class InstallProgress(string work,IProgress<UpdateProgress>? view)
        : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value)
        {
            UpdateJson.Write(Path.Combine(work,"progress.json"),value);
            view?.Report(value);
        }
    }

    internal static void LaunchWorker(string installation)
    {
        var work=UpdatePaths.Work(installation);
        // The "N" GUID format gives 32 lowercase hex digits, which is exactly the folder-name
        // pattern the cleanup script accepts.
        var directory=Path.Combine(Path.GetTempPath(),"MitaFen.UpdateWorkers",Guid.NewGuid().ToString("N"));
        UpdatePaths.NoLinks(directory);
        Directory.CreateDirectory(directory);
        foreach(var source in Directory.EnumerateFiles(AppContext.BaseDirectory,"*",SearchOption.AllDirectories))
        {
            // Separators are normalised to '/' before SafeFile builds the target inside the new
            // folder.
            var relative=Path.GetRelativePath(AppContext.BaseDirectory,source).Replace('\\','/');
            var target=UpdatePaths.SafeFile(directory,relative);
            UpdatePaths.NoLinks(source);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source,target);
        }
        using var process=Process.Start(new ProcessStartInfo(ProcessLaunchMode.Executable(Path.Combine(directory,"MitaFen.Updater.exe")))
        {
            UseShellExecute=false,WorkingDirectory=directory,CreateNoWindow=true,
            ArgumentList={"--apply",installation}
        });
        if(process is null)
            throw new IOException("无法启动替换助手。");
        // worker.json records where the copy lives and the process id of the running worker.
        UpdateJson.Write(Path.Combine(work,"worker.json"),
            new{LauncherDirectory=directory,ProcessId=process.Id});
        try
        {
            // The script exits without deleting anything unless the folder is a direct child of
            // the temp MitaFen.UpdateWorkers folder with a 32-hex-digit name. It waits for the
            // worker to exit, then tries up to 20 times, 500 ms apart, giving up if any ancestor
            // or contained item is a reparse point.
            const string cleanupScript="""
$ErrorActionPreference = 'Stop'
$workerRoot = [IO.Path]::GetFullPath((Join-Path ([IO.Path]::GetTempPath()) 'MitaFen.UpdateWorkers'))
$workerDirectory = [IO.Path]::GetFullPath($env:VRDH_CLEANUP_DIRECTORY)
if ([IO.Path]::GetDirectoryName($workerDirectory) -ne $workerRoot -or
    [IO.Path]::GetFileName($workerDirectory) -notmatch '^[0-9a-f]{32}$') { exit 1 }
Wait-Process -Id ([int]$env:VRDH_CLEANUP_PID) -ErrorAction SilentlyContinue
for ($attempt = 0; $attempt -lt 20; $attempt++) {
    if (!(Test-Path -LiteralPath $workerDirectory)) { exit 0 }
    try {
        for ($ancestor = $workerDirectory; $ancestor; $ancestor = [IO.Path]::GetDirectoryName($ancestor)) {
            if ((Get-Item -LiteralPath $ancestor -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) { exit 1 }
        }
        foreach ($item in Get-ChildItem -LiteralPath $workerDirectory -Force -Recurse) {
            if ($item.Attributes -band [IO.FileAttributes]::ReparsePoint) { exit 1 }
        }
        Remove-Item -LiteralPath $workerDirectory -Recurse -Force
        exit 0
    } catch { Start-Sleep -Milliseconds 500 }
}
""";
            var cleanup=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell","v1.0","powershell.exe"))
            {
                UseShellExecute=false,
                CreateNoWindow=true,
                WindowStyle=ProcessWindowStyle.Hidden,
                ArgumentList={"-NoProfile","-NonInteractive","-EncodedCommand",
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(cleanupScript))}
            };
            // The process id and folder reach the script through environment variables rather than
            // being embedded in its text.
            cleanup.Environment["VRDH_CLEANUP_PID"]=process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            cleanup.Environment["VRDH_CLEANUP_DIRECTORY"]=directory;
            Process.Start(cleanup)?.Dispose();
        }
        catch(Exception exception)
        {
            // The worker is already running at this point, so a failure to start cleanup is only
            // traced and leaves the temporary copy in place.
            Trace.WriteLine("临时助手清理未启动："+exception.Message);
        }
    }
}
