using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Program.Main swaps Console.Out and the registry is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeRel.Tests
{
    internal static class TestUtil
    {
        /// <summary>A fresh folder below the test output, outside the temp folder.</summary>
        public static string NewDir(string name)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "work", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A loopback port that is free right now.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Runs Program.Main in this process and returns its exit code and console output.</summary>
        public static int Run(out string output, params string[] args)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { return Program.Main(args); }
            finally
            {
                Console.SetOut(old);
                output = sw.ToString();
            }
        }

        /// <summary>Runs a copy of the launcher as its own process (Mono starts an .exe with Mono).</summary>
        public static int RunExe(string exe, string args, out string output)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (var p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
