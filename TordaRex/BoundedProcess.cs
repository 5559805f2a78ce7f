using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TordaRex
{
    /// <summary>
    /// Runs a hidden child and waits for it, killing it on cancellation or at the deadline.
    /// </summary>
    internal static class BoundedProcess
    {
        internal static int Run(string executable, string[] arguments, int milliseconds, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            executable = Path.GetFullPath(executable);
            var line = new StringBuilder();
            // Each argument is quoted on its own and joined with single spaces.
            foreach (string argument in arguments) line.Append(line.Length == 0 ? "" : " ").Append(Quote(argument));
            var info = new ProcessStartInfo(executable, line.ToString())
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(executable)
            };
            using (Process process = Process.Start(info))
            {
                if (process == null) throw new IOException("Process did not start");
                var clock = Stopwatch.StartNew();
                // Polls every 50 ms, so cancellation and the deadline are seen within about that
                // interval.
                while (!process.WaitForExit(50))
                {
                    if (cancel.IsCancellationRequested)
                    {
                        // The child is killed before the exception, and Kill throws IOException if
                        // the exit is not seen within 10 s.
                        Kill(process);
                        cancel.ThrowIfCancellationRequested();
                    }
                    if (clock.ElapsedMilliseconds >= milliseconds)
                    {
                        Kill(process);
                        throw new TimeoutException("Process deadline");
                    }
                }
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // The elevated device setup is bounded by the caller's token alone.
        internal static int RunDeviceSetup(string executable, string[] arguments, CancellationToken cancel)
        {
            // int.MaxValue ms is about 24.8 days, so in practice only the token ends the wait.
            return Run(executable, arguments, int.MaxValue, cancel);
        }

        private static void Kill(Process process)
        {
            // InvalidOperationException here means the process has already exited; the wait below
            // still confirms it.
            try { process.Kill(); } catch (InvalidOperationException) { }
            if (!process.WaitForExit(10000)) throw new IOException("Process termination unconfirmed");
        }

        // One argument for the Windows command line, by CommandLineToArgvW's rules.
        internal static string Quote(string argument)
        {
            if (argument == null) throw new ArgumentNullException("argument");
            // An empty argument is always quoted, giving "", so it is not dropped.
            if (argument.Length != 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return argument;
            var quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes are special only before a quote: there they are doubled plus one, so
                // a\" becomes a\\\". Elsewhere they are kept as they are.
                quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them. For
            // example, C:\my dir\ becomes "C:\my dir\\".
            return quoted.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
