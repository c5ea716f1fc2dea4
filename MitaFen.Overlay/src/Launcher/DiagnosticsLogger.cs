/*
 * Writes diagnostics as JSON lines on one background worker that drains a bounded action queue, so
 * file writes, rotation and bundle export run in order on that thread. Callers enqueue closures,
 * and actions rejected by a full queue are counted as dropped. Recent sanitized events are kept in
 * memory whether or not logging is enabled, for the exported bundle. Text goes to a rotating
 * app.jsonl, while events and resource samples go to minute buckets. Dispose closes the queue and
 * waits briefly for the worker to drain it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;

namespace Launcher;

internal sealed class DiagnosticsLogger: IDisposable
{
    private readonly Task worker;
    private readonly string directory;
    private readonly long fileLimit;
    /// <summary>
    /// Bounded at 512 actions; TryAdd returns false when full instead of blocking, which is what
    /// increments dropped.
    /// </summary>
    private readonly BlockingCollection<Action> queue = new(512);
    private readonly ConcurrentQueue<object> bufferedEvents = new();
    private readonly MemorySampler memory=new();
    /// <summary>
    /// memory is sampled under memorySession by LogMemory, while recentMemory is sampled under this
    /// fixed per-instance session by LogResources.
    /// </summary>
    private readonly string recentSession=Guid.NewGuid().ToString("N");
    private readonly MemorySampler recentMemory=new();
    private volatile bool enabled;
    /// <summary>
    /// Count of actions rejected by a full queue; reported in the export manifest.
    /// </summary>
    private int dropped;
    private string memorySession="";
    /// <summary>
    /// Last sanitized worker exception message; a successful Write(line) clears it.
    /// </summary>
    private volatile string error="";
    private int disposed;
    public bool Enabled=>enabled;
    public string Error=>error;
    public DiagnosticsLogger(string directory, long fileLimit=2*1024*1024)
    {
        this.directory=directory;
        this.fileLimit=fileLimit;
        worker=Task.Run(Run);
    }
    /// <summary>
    /// Replaces the user profile path case-insensitively, then caps the text at 8192 characters
    /// plus a marker.
    /// </summary>
    internal static string Sanitize(string value)
    {
        var profile=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if(!string.IsNullOrEmpty(profile))value=value.Replace(profile, "%UserProfile%", StringComparison.OrdinalIgnoreCase);
        value=Regex.Replace(value, "\\x00|\\x1b\\[[^\\x40-\\x7e]*[\\x40-\\x7e]", "%UserProfile%");
        // Messages starting with "Exception:" are cut at the first full-width colon, dropping
        // everything after it.
        if(value.StartsWith("Exception:", StringComparison.Ordinal)&&value.Contains('：'))value=value[..value.IndexOf('：')];
        return value.Length<=8*1024?value:value[..(8*1024)]+"…[truncated]";
    }
    private void Remember(DateTimeOffset time, string category, string message)
    {
        // The buffer fills even when logging is disabled; after the enqueue the loop trims the
        // oldest entries until at most 256 remain.
        bufferedEvents.Enqueue(new {time,process=Environment.ProcessId,category,message});
        while(bufferedEvents.Count>256&&bufferedEvents.TryDequeue(out _));
    }
    internal object[] GetBufferedEvents() => bufferedEvents.ToArray();
    public void SetEnabled(bool value)
    {
        // Enabling picks a new memory session before setting the flag, and disabling logs its
        // message before clearing it, so both transitions are themselves recorded.
        if(value==enabled)return;
        if(value)
        {
            memorySession=Guid.NewGuid().ToString("N");
            enabled=true;
            LogText("app","debug_logging_enabled");
        }
        else
        {
            LogText("app","debug_logging_disabled");
            enabled=false;
        }
    }
    public void LogText(string category, string message)
    {
        var time=DateTimeOffset.UtcNow;
        var safe=Sanitize(message);
        Remember(time,category,safe);
        // The line is serialized on the calling thread; only the append to app.jsonl runs on the
        // worker.
        if(!enabled)return;
        var line=JsonSerializer.Serialize(new{time,category,message=safe})+Environment.NewLine;
        if(!queue.TryAdd(()=>Write(line,"app")))Interlocked.Increment(ref dropped);
    }
    public void LogEvent(string category, object data)
    {
        var time=DateTimeOffset.UtcNow;
        // These categories are still written to disk but kept out of the in-memory buffer.
        if((category is not "playspace"and not"floatingScreen"and not"extensionProcess"and not"resource"))
        {
            var safeData=data as string??JsonSerializer.Serialize(data);
            Remember(time,category,Sanitize(safeData));
        }
        if(!enabled||Volatile.Read(ref disposed)!=0)return;
        // TryAdd throws InvalidOperationException once Dispose has completed adding; the event is
        // then discarded.
        try
        {
            if(!queue.TryAdd(()=>Write(time,category,data)))Interlocked.Increment(ref dropped);
        }
        catch(InvalidOperationException)
        {
        }
    }
    public void LogResources(object resources)
    {
        if(!enabled||Volatile.Read(ref disposed)!=0)return;
        var time=DateTimeOffset.UtcNow;
        try
        {
            // The memory sample is taken on the worker when the action runs, not at call time.
            if(!queue.TryAdd(()=>Write(time,"resource",new{memory=recentMemory.Sample(recentSession),resources})))Interlocked.Increment(ref dropped);
        }
        catch(InvalidOperationException)
        {
        }
    }
    private void Write(DateTimeOffset time, string category, object data)
    {
        Directory.CreateDirectory(directory);
        // Minutes since the epoch modulo 16 pick one of sixteen bucket files; e.g. 1,000,000 s is
        // minute 16666, giving debug-10.jsonl. A bucket not written for over 15 minutes holds an
        // earlier cycle and is deleted before reuse.
        var bucket=time.ToUnixTimeSeconds()/60%16;
        var path=Path.Combine(directory,$"debug-{bucket}.jsonl");
        if(File.Exists(path)&&File.GetLastWriteTimeUtc(path)<time.UtcDateTime.AddMinutes(-15))File.Delete(path);
        var line=JsonSerializer.Serialize(new{time,process=Environment.ProcessId,category,message=Sanitize(data as string??JsonSerializer.Serialize(data))})+Environment.NewLine;
        // Each bucket is capped at 512 KiB; a line that would exceed it is skipped, not rotated.
        if(!File.Exists(path)||new FileInfo(path).Length+System.Text.Encoding.UTF8.GetByteCount(line)<=512*1024)File.AppendAllText(path,line,System.Text.Encoding.UTF8);
    }
    public void LogMemory(object resources)
    {
        if(!enabled)return;
        // The session is captured now, so a later re-enable cannot change it for a sample already
        // queued.
        var session=memorySession;
        if(!queue.TryAdd(()=>{
            var time=DateTimeOffset.UtcNow;
            var line=JsonSerializer.Serialize(new{time,category="resource",memory=memory.Sample(session),resources})+Environment.NewLine;
            Write(line,"resource");
        }))Interlocked.Increment(ref dropped);
    }
    private void Write(string line, string name="debug")
    {
        Directory.CreateDirectory(directory);
        var path=Path.Combine(directory,$"{name}.jsonl");
        // Rotation keeps two older generations: name.1 replaces name.2, the current file becomes
        // name.1, then the line starts a new file.
        if(File.Exists(path)&&new FileInfo(path).Length+System.Text.Encoding.UTF8.GetByteCount(line)>fileLimit)
        {
            var old=Path.Combine(directory,$"{name}.1.jsonl");
            if(File.Exists(old))File.Move(old,Path.Combine(directory,$"{name}.2.jsonl"),true);
            File.Move(path,old,true);
        }
        File.AppendAllText(path,line,System.Text.Encoding.UTF8);
        error="";
    }
    public async Task ExportBundleAsync(string path,string version,object snapshot)
    {
        // Manifest and buffered events are captured on the caller; the zip is built on the worker
        // so it follows all log writes queued earlier.
        var manifest=JsonSerializer.Serialize(new{app=version,created=DateTimeOffset.UtcNow,enabled,dropped,error,os=Environment.OSVersion.VersionString,dotnet=System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,x64=Environment.Is64BitProcess,logical=Environment.ProcessorCount,snapshot,events=GetBufferedEvents()},new JsonSerializerOptions{WriteIndented=true});
        var done=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // queue.Add blocks while the queue is full, so it is pushed onto the thread pool rather
        // than blocking the caller.
        Action write=()=>queue.Add(()=>{
            // Writing to a unique temp file and then moving it means path only receives a complete
            // archive; the temp file is deleted on failure.
            var tmp=path+".tmp."+Guid.NewGuid().ToString("N")+".zip";
            try
            {
                using(var output=File.Create(tmp))using(var archive=new ZipArchive(output,ZipArchiveMode.Create))
                {
                    using(var writer=new StreamWriter(archive.CreateEntry("manifest.json").Open()))writer.Write(manifest);
                    App.Controls.DiagnosticsExporter.Append(archive);
                    AppendLogs(archive);
                }
                File.Move(tmp,path,true);
                done.SetResult();
            }
            catch(Exception ex)
            {
                try{File.Delete(tmp);}catch{}
                done.SetException(ex);
            }
        });
        await Task.Run(write);
        await done.Task;
    }
    internal void AppendLogs(ZipArchive archive)
    {
        // Only logs written in the last 15 minutes are included, matching the bucket reuse window.
        foreach(var file in Directory.Exists(directory)?Directory.GetFiles(directory,"*.jsonl"):[])
            if(File.GetLastWriteTimeUtc(file)>=DateTime.UtcNow.AddMinutes(-15))archive.CreateEntryFromFile(file,Path.GetFileName(file));
        // These named files are added regardless of age.
        foreach(var name in new[]{"crash.jsonl","error.json","oom.json","first-chance-exceptions.jsonl","watchdog.jsonl"})
        {
            var file=Path.Combine(directory,name);
            if(File.Exists(file))archive.CreateEntryFromFile(file,name);
        }
    }
    public void Flush()
    {
        var done=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The marker action completes only after everything queued before it has run; this waits
        // at most 500 ms to enqueue and 2 s for completion, then returns either way.
        if(!queue.IsAddingCompleted&&queue.TryAdd(()=>done.TrySetResult(),500))done.Task.Wait(TimeSpan.FromSeconds(2));
    }
    public void Dispose()
    {
        // Exchange makes repeated Dispose calls no-ops.
        if(Interlocked.Exchange(ref disposed,1)!=0)return;
        enabled=false;
        // Completing adding lets the loop in Run end once pending actions drain; the worker gets
        // up to 3 s.
        queue.CompleteAdding();
        worker.Wait(TimeSpan.FromSeconds(3));
    }
    private void Run()
    {
        foreach(var action in queue.GetConsumingEnumerable())
        {
            // A failing action must not end the single consumer, so its message is stored and the
            // loop continues.
            try{action();}catch(Exception ex){error=Sanitize(ex.Message);}
        }
    }
}
/// <summary>
/// Admits a call only if at least 350 units have passed since the last admitted one; the first call
/// always passes because last starts at negative infinity. E.g. with last=1000, 1200 fails and 1350
/// passes and becomes the new last.
/// </summary>
internal sealed class IntervalGate
{
    private double last=double.NegativeInfinity;
    public bool TryAcquire(double now)
    {
        if(now-last<350)return false;
        last=now;
        return true;
    }
}
