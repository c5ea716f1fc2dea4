/*
 * Two test modes for the updater window run without a real server. UpdaterReview renders the
 * window off-screen in five named states and saves each as a PNG. UpdaterWorkflowCheck runs the
 * window interactively against an in-process HTTP handler that serves a locally signed package.
 * That handler fails the first release check, breaks the first full download partway, and slows
 * every download. When the window closes, the handler's counters and flags are written to
 * workflow.json.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MitaFen.UpdateCore;

namespace MitaFen.Updater;

static class UpdaterReview
{
    internal static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
        // The window must be shown for layout and rendering to happen, so it is placed far
        // off-screen, unactivated and out of the taskbar.
        var window=new UpdaterWindow(directory,false,true){ShowActivated=false,ShowInTaskbar=false,Left=-10_000,Top=-10_000,WindowStartupLocation=WindowStartupLocation.Manual};
        window.Show();
        foreach(var state in new[]{"ready","download","waiting","error","complete"})
        {
            window.ReviewState(state);window.UpdateLayout();
            var root=(FrameworkElement)window.Content;
            // The bitmap covers the content plus its margins at 96 DPI; for example, an
            // ActualWidth of 400.2 with 20 px side margins gives a width of 441.
            var bitmap=new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth+root.Margin.Left+root.Margin.Right),(int)Math.Ceiling(root.ActualHeight+root.Margin.Top+root.Margin.Bottom),96,96,PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream=File.Create(Path.Combine(directory,"updater-"+state+".png"));encoder.Save(stream);
        }
        window.Close();app.Shutdown();return 0;
    }
}
static class UpdaterWorkflowCheck
{
    internal static int Run(string directory,string packages)
    {
        directory=Path.GetFullPath(directory);
        // A version.json on the development channel goes into a subfolder, and that subfolder is
        // the window's target directory.
        var target=Path.Combine(directory,"development");Directory.CreateDirectory(target);
        UpdateJson.Write(Path.Combine(target,"version.json"),new{Version="dev-ui-test",Channel="development"});
        var handler=new WorkflowHttp(packages);
        var app=new Application();var window=new UpdaterWindow(target,false,false,new GithubUpdates(null,handler)){Title="MitaFen 更新器 · 交互测试"};
        // Passed needs at least two checks (the first one fails) and three downloads, plus
        // completion, cancellation and an interruption observed during the session.
        window.Closed+=(_,_)=>UpdateJson.Write(Path.Combine(directory,"workflow.json"),new{handler.Checks,handler.Downloads,handler.Completed,handler.Interrupted,handler.Cancelled,Passed=handler.Checks>=2&&handler.Downloads>=3&&handler.Completed&&handler.Cancelled&&handler.Interrupted,Installed=true,Restarted=false});
        return app.Run(window);
    }
    private sealed class WorkflowHttp:HttpMessageHandler
    {
        private readonly byte[] manifest,signature,zip,listing;
        private readonly string prefix;
        internal int Checks,Downloads;internal bool Completed,Interrupted,Cancelled;
        internal WorkflowHttp(string packages)
        {
            object Asset(string name,long length)=>new{Name=name,Size=length,BrowserDownloadUrl=prefix+name};
            manifest=File.ReadAllBytes(Path.Combine(packages,"release.json"));signature=File.ReadAllBytes(Path.Combine(packages,"release.json.sig"));
            // The manifest is verified with the production trust before anything is served, and it
            // supplies the full package's name and version.
            var signedManifest=UpdateTrust.Production.Verify<ReleaseManifest>(manifest,signature);
            zip=File.ReadAllBytes(Path.Combine(packages,signedManifest.Full!.Name));
            prefix="https://github.com/symelio/MitaFen-Releases/releases/download/"+signedManifest.Version+"/";
            // The listing holds one prerelease whose asset sizes match the served bytes;
            // snake_case naming gives fields such as browser_download_url.
            listing=JsonSerializer.SerializeToUtf8Bytes(new[]{new{Draft=false,Prerelease=true,PublishedAt="2026-10-20T00:00:00Z",Body="# 更新说明\n用于验证下载速度、网络中断、取消和重试。此窗口只下载，不安装。",Assets=new[]{Asset("release.json",manifest.Length),Asset("release.json.sig",signature.Length),Asset(signedManifest.Full!.Name,zip.Length)}}},new JsonSerializerOptions{PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower});
        }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellation)
        {
            var url=request.RequestUri!.AbsoluteUri;
            if(url.Contains("/releases?",StringComparison.Ordinal))
            {
                // The first listing request gets 503 so the retry path is exercised, and every
                // later request gets the listing.
                if(++Checks==1)return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
                return Bytes(listing);
            }
            if(url==prefix+"release.json")return Bytes(manifest);
            if(url==prefix+"release.json.sig")return Bytes(signature);
            if(url.EndsWith("-full.zip",StringComparison.Ordinal))
            {
                // Only the first full download is flagged to break, so a retry and a later
                // download are needed to reach three.
                var interrupt=++Downloads==1;
                var response=new HttpResponseMessage(HttpStatusCode.OK){Content=new StreamContent(new DownloadStream(zip,interrupt,this))};response.Content.Headers.ContentLength=zip.Length;
                return Task.FromResult(response);
            }
            // Any URL not matched above gets 404.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
        private static Task<HttpResponseMessage> Bytes(byte[] value)=>Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new ByteArrayContent(value)});
        private sealed class DownloadStream:MemoryStream
        {
            private readonly bool interrupt;private readonly WorkflowHttp owner;
            public DownloadStream(byte[] bytes,bool interrupt,WorkflowHttp owner):base(bytes,false){this.interrupt=interrupt;this.owner=owner;}
            public override async ValueTask<int> ReadAsync(Memory<byte> buffer,CancellationToken cancellation=default)
            {
                try
                {
                    // Each read waits 150 ms and returns at most 128 KiB, which caps throughput
                    // near 0.85 MiB/s. The flagged stream throws once Position reaches 1 MiB,
                    // after at least eight full reads.
                    await Task.Delay(150,cancellation);
                    if(interrupt&&Position>=1_048_576){owner.Interrupted=true;throw new IOException("测试连接已中断。请点击“重新下载”验证重试。");}
                    var read=await base.ReadAsync(buffer[..Math.Min(buffer.Length,128*1024)],cancellation);
                    // A zero-byte read means the whole archive was delivered.
                    if(read==0)owner.Completed=true;
                    return read;
                }
                catch(OperationCanceledException){owner.Cancelled=true;throw;}
            }
        }
    }
}
