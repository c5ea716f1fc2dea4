/*
 * Progress reports from any thread are merged onto a WPF dispatcher, keeping only the newest
 * value. At most one Background-priority drain is pending at a time, and that drain passes the
 * newest value to the display delegate.
 */
using System.Windows.Threading;
using MitaFen.UpdateCore;

namespace MitaFen.Updater;

sealed class UpdaterProgress:IProgress<UpdateProgress>,IDisposable
{
    private readonly Dispatcher dispatcher;private readonly Action<UpdateProgress> display;private readonly object gate=new();
    private UpdateProgress? latest;private bool queued,disposed;
    public UpdaterProgress(Dispatcher dispatcher,Action<UpdateProgress> display){this.dispatcher=dispatcher;this.display=display;}
    /// <summary>
    /// 合并高频进度，只显示最新一条消息。
    /// </summary>
    public void Report(UpdateProgress value)
    {
        // While a drain is already queued, a report only replaces latest, so a burst of reports
        // becomes one UI update; after disposal or dispatcher shutdown, reports are dropped.
        lock(gate){if(disposed||dispatcher.HasShutdownStarted)return;latest=value;if(queued)return;queued=true;dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(Drain));}
    }
    private void Drain()
    {
        // queued is cleared under the lock before display runs, so a report that arrives during
        // display schedules a fresh drain instead of being lost.
        UpdateProgress? value;lock(gate){queued=false;value=latest;latest=null;if(disposed)return;}
        if(value!=null)display(value);
    }
    public void Dispose(){lock(gate){disposed=true;latest=null;}}
}
