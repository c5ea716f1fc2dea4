// Stand-in for the packaged logon runtime (runtimes/MitaFenOverlay.exe), a separate program whose
// source is not in this repository. StartupManager copies it to a protected folder and registers
// it to run there as LocalSystem with the argument "startup". This stand-in only stays running
// while that folder's registration is enabled (enabled.flag without disabled.flag) and exits once
// it is not; it starts no overlay and serves no secure-desktop view.
if (args is not ["startup", ..]) return 2;
while (File.Exists(Path.Combine(AppContext.BaseDirectory, "enabled.flag")) && !File.Exists(Path.Combine(AppContext.BaseDirectory, "disabled.flag")))
    Thread.Sleep(1000);
return 0;
