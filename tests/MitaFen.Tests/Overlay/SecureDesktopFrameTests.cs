using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using App;
using Launcher;
using Localization;
using MitaFen.Uac;

namespace MitaFen.Tests.Overlay;

/// <summary>The overlay's side of the secure-desktop exchange (FrameSyncService.Exchange) against MitaFen.Uac's helper protocol.</summary>
public sealed class SecureDesktopFrameTests
{
    [Fact]
    public async Task InputBatchAndReadyFrameCrossTheHelperProtocol()
    {
        // The overlay checks and writes its request; the helper reads and checks it with MitaFen.Uac's
        // code, the wheel delta and the typed character included.
        var request = new UacRequest("\\\\.\\DISPLAY1", [new(0, 0xC001, 0, 65535, 0, 0, 0), new(1, 2, 13, 0, 0, 0, 0), new(0, 0x0800, 0, 0, 0, -120, 0), new(1, 4, 0, 0, 0, 0, 'é')]);
        FrameProtocol.ValidateInputBatch(request);
        Assert.Throws<InvalidDataException>(() => FrameProtocol.ValidateInputBatch(request with { Inputs = [.. Enumerable.Repeat(request.Inputs[0], 129)] }));
        using var toHelper = new MemoryStream();
        await FrameProtocol.WriteFrameAsync(toHelper, request, default);
        toHelper.Position = 0;
        var received = await UacProtocol.Read<UacRequest>(toHelper, default);
        UacProtocol.Validate(received);
        Assert.Equal(request.Inputs, received.Inputs);

        // The helper answers with the header of a ready secure 2x1 frame; the overlay reads and checks it.
        using var fromHelper = new MemoryStream();
        await UacProtocol.Write(fromHelper, new UacFrame(7, true, true, 0, 0, 2, 1, 8, ""), default);
        fromHelper.Position = 0;
        var frame = await FrameProtocol.ReadFrameAsync<UacFrame>(fromHelper, default);
        FrameProtocol.ValidateFrameHeader(frame);
        Assert.Equal((7L, 2, 1, 8), (frame.Epoch, frame.Width, frame.Height, frame.Bytes));
    }

    [Fact]
    public void ClientExchangesWithTheLogonRuntimeOverThePipeItsTaskParametersName()
    {
        // The runtime runs from its own copy while that copy's registration is enabled, with
        // "startup" and the task parameters that Connect hands StartupManager.ExecuteTaskCommand.
        var built = Path.GetDirectoryName(typeof(SecureDesktopFrameTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LogonRuntime").Value)!;
        var copy = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.EnumerateFiles(built, "MitaFenOverlay.*")) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(copy, "enabled.flag"), "");
        using var runtime = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(copy, "MitaFenOverlay.dll"), "startup", Process.GetCurrentProcess().SessionId.ToString(CultureInfo.InvariantCulture), UiStrings.SingleInstanceMutexName() } })!;
        // Windows Forms, which names the primary display, doesn't load here.
        using var client = new FrameSyncService(() => "\\\\.\\DISPLAY1");
        try
        {
            // A timed request without a failure is a completed exchange.
            Assert.True(SpinWait.SpinUntil(() => client.LastRequestMilliseconds > 0 && client.LastFailure is null, 60000), client.LastFailure);
        }
        finally
        {
            File.WriteAllText(Path.Combine(copy, "disabled.flag"), "");
            runtime.WaitForExit();
            Directory.Delete(copy, true);
        }
    }

    [Theory]
    [InlineData(true, true, 4096, 4096, 67_108_864, true)]
    [InlineData(true, true, 2, 1, 0, true)]
    [InlineData(false, false, 0, 0, 0, true)]
    [InlineData(true, true, 2, 1, 4, false)]
    [InlineData(false, true, 2, 1, 8, false)]
    [InlineData(true, false, 2, 1, 8, false)]
    [InlineData(true, true, 0, 1, 0, false)]
    [InlineData(true, true, 4097, 1, 0, false)]
    [InlineData(true, true, 2, -1, 0, false)]
    public void FrameHeaderLimits(bool secure, bool ready, int width, int height, int bytes, bool valid)
    {
        var error = Record.Exception(() => FrameProtocol.ValidateFrameHeader(new UacFrame(1, secure, ready, 0, 0, width, height, bytes, "")));
        Assert.Equal(valid, error is null);
        if (!valid) Assert.IsType<InvalidDataException>(error);
    }

    [Theory]
    [InlineData(0, 0xC001, 0, 65536, 0, false)]
    [InlineData(0, 0xC001, 0, 0, -1, false)]
    [InlineData(0, 1, 0, 0, 0, false)]
    [InlineData(1, 4, 0, 0, 0, true)]
    [InlineData(1, 4, 65, 0, 0, false)]
    [InlineData(1, 0, 256, 0, 0, false)]
    [InlineData(1, 8, 65, 0, 0, false)]
    public void InputEventLimits(int kind, int flags, int key, int x, int y, bool valid)
    {
        var error = Record.Exception(() => FrameProtocol.ValidateInputBatch(new UacRequest("d", [new(kind, flags, key, x, y, 0, 0)])));
        Assert.Equal(valid, error is null);
    }
}
