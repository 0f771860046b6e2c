/*
 * Test plumbing. Scratch gives each test instance its own temp folder, created in the constructor
 * and deleted recursively in Dispose, and provides Setup to run the built setup executable and
 * collect its exit code and result file. StubServer starts the licence server script under python3
 * on a free loopback port and blocks until that port accepts connections, then exposes the base
 * URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GxSetup.Tests
{
    /// <summary>A scratch folder for one test, removed afterwards.</summary>
    public abstract class Scratch : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new GUID keep the folders of separate tests apart.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "gx-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        protected Scratch() { Directory.CreateDirectory(Dir); }

        /// <summary>
        /// Virtual so a subclass can release its own resources first and then call base.
        /// </summary>
        public virtual void Dispose() { Directory.Delete(Dir, true); }

        /// <summary>Runs the built gx-setup.exe as a user would and reads DIR/result.txt.</summary>
        protected static int Setup(out string result, string dir, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gx-setup.exe");
            // Each argument is wrapped in double quotes so a path containing spaces stays one
            // argument.
            string line = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
            using (Process p = Process.Start(new ProcessStartInfo(exe, line) { UseShellExecute = false }))
            {
                // A run that waits for a person (a window or a prompt) is ended after a minute.
                if (!p.WaitForExit(60000)) { p.Kill(); p.WaitForExit(); }
                // A null dir means only the exit code matters. result is also empty when the
                // program wrote no file.
                string file = dir == null ? null : Path.Combine(dir, "result.txt");
                result = file != null && File.Exists(file) ? File.ReadAllText(file) : "";
                return p.ExitCode;
            }
        }
    }

    /// <summary>The licence server stand-in from stubs/, on a free loopback port.</summary>
    public sealed class StubServer : IDisposable
    {
        public readonly string Url;
        private readonly Process server;

        public StubServer()
        {
            int port = FreePort();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "licence_server.py") + "\" " + port)
                { UseShellExecute = false, RedirectStandardError = true });
            // Stderr is drained by an empty handler so the script's output cannot fill the pipe
            // and stall it.
            server.ErrorDataReceived += delegate { }; server.BeginErrorReadLine();
            Url = "http://127.0.0.1:" + port;
            // Tries to connect up to 101 times, 100 ms apart (about ten seconds), then rethrows
            // the last SocketException.
            for (int i = 0; ; i++)
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a port. The listener is stopped at once, so the port is
            // only likely, not certain, to be free when the script binds it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
        }

        /// <summary>
        /// Waits for the killed process to exit before its handle is released.
        /// </summary>
        public void Dispose() { server.Kill(); server.WaitForExit(); server.Dispose(); }
    }
}
