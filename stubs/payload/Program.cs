// Stand-in for the release's own programs that the installer starts: built as TordaRex.exe and used
// under the names TordaRex-Launcher.exe and TordaRex-Uninstall.exe too. The real programs are IXDALIX's
// client; this one answers the installer's checks and hands the installer's channels on to its own code.
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace TordaRex.Payload
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length >= 1 && args.Length <= 2 && args[0] == "--self-check") return 0;
            if (args.Length == 2 && args[0] == "--runtime-check") return 0;
            if (args.Length >= 1 && args[0] == "--install-first-start") return FirstStart(args);
            if (args.Length >= 1 && args[0] == "--retire-bootstrap") return RetireBootstrap(args);
            return 2;
        }

        // The active version is the one this copy runs from; the identity is the device's, as the machine setup records it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int FirstStart(string[] args)
        {
            InstallFirstStartChannel.Request request;
            if (!InstallFirstStartChannel.Parse(args, out request) || request == null) return 2;
            string machine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXDALIX-Machine");
            string identity = MachineSetupStorage.DeviceIdentity(MachineSetupStorage.Read(Path.Combine(machine, "device.json")),
                MachineSetupStorage.Read(Path.Combine(machine, "ready.json")));
            Version active = Version.Parse(Path.GetFileName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            return InstallFirstStartChannel.Confirm(request, active, identity) ? 0 : 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RetireBootstrap(string[] args)
        {
            string pin = EmbeddedReleaseTrust.Publishers()["TordaRex.exe"];
            return BootstrapRetirement.Run(PrivateInstallDirectory.DefaultRoot, args, path => Authenticode.Verify(path, pin));
        }
    }
}
