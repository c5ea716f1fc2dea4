using System.Text.Json;
using App.Controls;
using App.Host;
using Desktop;
using Launcher;
using Localization;
using MitaFen.UpdateCore;
using Valve.VR;

namespace MitaFen.Tests.Overlay;

/// <summary>The host's start with this build's values: the SteamVR manifest it reads back and the headset session it connects.</summary>
public sealed class StartupValueTests
{
    private static string WriteManifest(object manifest)
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, UiStrings.ManifestFile()), JsonSerializer.Serialize(manifest));
        return directory;
    }

    [Fact]
    public void ManifestWithoutTheReadPropertiesGivesTheDefaultMode()
    {
        // The host writes its manifest with plain property names (BuildSettingsJson).
        var written = WriteManifest(new { applications = new[] { new { app_key = "key", binary_path_windows = "MitaFen.Overlay.compat.exe" } } });
        Assert.Equal(ProcessLaunchMode.Compatibility, ManifestManager.IsCompatibilityEnabled(written));

        // An entry without the key is skipped; the first entry with the key decides.
        var keyed = WriteManifest(new Dictionary<string, object>
        {
            [UiStrings.pL()] = new object[]
            {
                new Dictionary<string, string> { [UiStrings.pm()] = "MitaFen.Overlay.exe" },
                new Dictionary<string, string> { [UiStrings.pl()] = UiStrings.pM(), [UiStrings.pm()] = "MitaFen.Overlay.compat.exe" },
            }
        });
        Assert.True(ManifestManager.IsCompatibilityEnabled(keyed));
    }

    [Fact]
    public void KeyboardLetterRowsAreTheLetterKeys()
    {
        // LocalizationManager itself asks Windows for the display language; this is the translator it
        // builds from the built-in packs with English chosen.
        LanguagePack Pack(string code) => JsonSerializer.Deserialize<LanguagePack>(typeof(Translator).Assembly.GetManifestResourceStream("MitaFen.Overlay.Localization." + code + ".json")!, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var english = new Translator(Pack("en"), Pack("en"), Pack("zh-Hant"), 1);
        // Each character of a row is both the key's label and its virtual-key code
        // (HubController.VirtualKeyboard.cs).
        var keys = new[] { "layout.topRow", "layout.homeRow", "layout.bottomRow" }.SelectMany(english.Lookup).Select(character => (ushort)character);
        Assert.Equal(Enumerable.Range(65, 26).Select(code => (ushort)code), keys.Order());
    }

    private sealed class Session : IHeadsetSession
    {
        internal int Starts;
        public bool Connected => Starts > 0;
        public bool HeadsetConnected => Connected;
        public bool ShutdownRequested => false;
        public SessionState SessionStatus => new(Connected, false, "", 0, "");
        public double FrameTime => 0;
        public double HeadsetHz => 90;
        public string BackgroundStage => "";
        public string InputWarning => "";
        public object DiagnosticSnapshot => new();
        public object MemoryResources => new();
        public void Start() => Starts++;
        public void Stop() { }
        public void Pause() { }
        public void Resume() { }
        public void Flush() { }
        public void Reset() { }
        public void Update() { }
        public void Dispose() { }
    }

    private sealed class Frames : IDisposable
    {
        public void Dispose() { }
    }

    [Fact]
    public void HostConnectsTheHeadsetSessionWhenTheRuntimeAnswers()
    {
        // The availability the host hands RuntimeConnector when no other is given.
        var session = new Session();
        using var connector = new RuntimeConnector(() => session, () => OpenVr.Available && OpenVr.WaitForServices(3000), () => 0, _ => new Frames(), _ => { });

        connector.Start();

        Assert.Equal(ServiceState.Connected, connector.State);
        Assert.Equal(1, session.Starts);
        // The probe's own runtime connection is closed again, so the session opens the only one.
        Assert.Null(OpenVR.System);
    }

    [Fact]
    public void ALanguageWithATranslatedPlaceholderStringBuildsItsTranslator()
    {
        static LanguagePack Pack(string code, string text) => new() { Code = code, Culture = "en", Strings = new(StringComparer.Ordinal) { ["saved"] = text } };

        var translator = new Translator(Pack("en", "Saved {0}"), Pack("en", "Saved {0}"), Pack("zh-Hant", "已儲存 {0}"), 1);

        Assert.Equal("已", translator.Translate("已"));
    }
}
