// Stand-in for the packaged logon runtime (runtimes/MitaFenOverlay.exe), a separate program whose
// source is not in this repository. StartupManager copies it to a protected folder and registers
// it to run there as LocalSystem with the argument "startup" and the two task parameters that
// ExecuteTaskCommand runs it with: the session id and the primary instance's mutex name. This
// stand-in only stays running while that folder's registration is enabled (enabled.flag without
// disabled.flag) and exits once it is not. Meanwhile it serves the secure-desktop pipe that
// UacProtocol.Pipe names from those two parameters, with MitaFen.Uac's protocol, as a plain
// stand-in: it reads and checks each request, takes its queued input without injecting it, and answers with a
// frame that is not secure. It starts no overlay and captures no secure desktop.
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using MitaFen.Uac;

if (args is not ["startup", ..]) return 2;
if (args is [_, var session, var mutex])
    _ = Task.Run(async () =>
    {
        while (true)
        {
            await using var pipe = Serve(UacProtocol.Pipe(int.Parse(session), mutex));
            await pipe.WaitForConnectionAsync();
            try
            {
                while (true)
                {
                    UacProtocol.Validate(await UacProtocol.Read<UacRequest>(pipe, default));
                    await UacProtocol.Write(pipe, new UacFrame(0, false, false, 0, 0, 0, 0, 0, ""), default);
                }
            }
            catch (Exception error) when (error is IOException or InvalidDataException or JsonException) { }
        }
    });
// Run as LocalSystem, the default access list would give the overlay's user read access only, so
// signed-in users may read and write the pipe.
static NamedPipeServerStream Serve(string name)
{
    if (!OperatingSystem.IsWindows()) return new(name, PipeDirection.InOut, 1);
    var security = new PipeSecurity();
    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
    return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
}
while (File.Exists(Path.Combine(AppContext.BaseDirectory, "enabled.flag")) && !File.Exists(Path.Combine(AppContext.BaseDirectory, "disabled.flag")))
    Thread.Sleep(1000);
return 0;
