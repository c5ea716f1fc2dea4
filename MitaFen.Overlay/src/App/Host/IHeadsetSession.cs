using System;

namespace App.Host;

/// <summary>
/// One headset session driven by RuntimeConnector: Start opens it, Stop runs one frame and Pause
/// skips one, Resume and Flush show and hide the workspace, Reset and Update suspend and resume it.
/// </summary>
internal interface IHeadsetSession : IDisposable
{
    bool Connected { get; }

    bool HeadsetConnected { get; }

    bool ShutdownRequested { get; }

    SessionState SessionStatus { get; }

    double FrameTime { get; }

    double HeadsetHz { get; }

    string BackgroundStage { get; }

    string InputWarning { get; }

    object DiagnosticSnapshot { get; }

    object MemoryResources { get; }

    void Start();

    void Stop();

    void Pause();

    void Resume();

    void Flush();

    void Reset();

    void Update();
}
