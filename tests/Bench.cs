/*
 * Runs the built Testbench.dll as a separate dotnet process inside a new temporary folder, the way
 * a user would start it, and hands each xunit test the exit code and output. It also provides
 * helpers to write input files, find the files the program produced, start Python helper servers
 * and run shell commands. Each test makes its own Bench in a using block. Dispose then kills the
 * servers that test started and deletes the folder. Parallel test execution is turned off for the
 * whole assembly, so only one program run happens at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBDEREN.Testbench.Tests
{
    /// <summary> Runs the built program in a folder of its own, as a user starts it. </summary>
    public sealed class Bench : IDisposable
    {
        /// <summary>
        /// Each Bench gets a unique temporary folder named with the prefix "tb". Every process runs
        /// in it, so relative arguments such as LogPath=. resolve inside this folder.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("tb").FullName;
        readonly List<Process> _servers = new List<Process>();

        public string Path(string name) => System.IO.Path.Combine(Dir, name);

        /// <summary>
        /// The parent folders are created first, so a name like "bk/x.log" works. Returns the full
        /// path of the written file.
        /// </summary>
        public string Write(string name, string text)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path(name)));
            File.WriteAllText(Path(name), text);
            return Path(name);
        }

        /// <summary>
        /// The search includes subfolders, so files the program writes into dated backup folders
        /// are still found. dir defaults to the bench folder.
        /// </summary>
        public string[] Files(string pattern, string dir = null) =>
            Directory.GetFiles(dir ?? Dir, pattern, SearchOption.AllDirectories);

        public (int Code, string Out) Run(params string[] args) => Run(args, null);

        /// <summary>
        /// timeoutS is in seconds, so the default of 120 allows 120000 ms before the assertion
        /// fails.
        /// </summary>
        public (int Code, string Out) Run(string[] args, IDictionary<string, string> env, int timeoutS = 120)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            // The program under test is the Testbench.dll copied next to the test assembly.
            psi.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "Testbench.dll"));
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            // The given variables are set on top of the environment the process inherits. A null
            // env adds nothing.
            foreach (var kv in env ?? new Dictionary<string, string>())
                psi.Environment[kv.Key] = kv.Value;
            using var p = Process.Start(psi);
            // Stderr is read asynchronously while stdout is read to the end, because reading them
            // one after the other could stall if the child fills the stderr pipe. The returned
            // text is all of stdout followed by all of stderr, not interleaved.
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(timeoutS * 1000), "the program didn't end: " + output);
            return (p.ExitCode, output + err.Result);
        }

        /// <summary> Runs the test bench with the given parameters after TestbenchType. </summary>
        public (int Code, string Out) Tb(params string[] args) =>
            Run(new[] { "TestbenchType=TbMunduinoOBDEREN2947_8_9", "TimeStamp=false" }.Concat(args).ToArray(), null);

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. Stopping the listener releases it
            // so a server can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary> Starts a stand-in of stubs/ (copied next to the tests) and waits for its first line. </summary>
        public Process StartServer(string script, params string[] args)
        {
            var psi = new ProcessStartInfo("python3") { WorkingDirectory = Dir, RedirectStandardOutput = true };
            psi.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, script));
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            var p = Process.Start(psi);
            // The process is recorded before the readiness wait, so Dispose still kills it if the
            // assertion below throws.
            _servers.Add(p);
            // The server's first stdout line is the sign that it is ready. If the process ends
            // without printing anything, ReadLine gives null and the test fails.
            Assert.NotNull(p.StandardOutput.ReadLine());
            return p;
        }

        /// <summary> Runs a command in the folder and returns its output; it must succeed. </summary>
        public string Sh(string command)
        {
            var psi = new ProcessStartInfo("sh") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);
            using var p = Process.Start(psi);
            // Stdout is read to the end before stderr. A nonzero exit fails the test, and the
            // message shows the command and its output.
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, command + ": " + output);
            return output;
        }

        public void Dispose()
        {
            foreach (var p in _servers)
            {
                // Only servers still running are killed. All of them are disposed.
                if (!p.HasExited)
                    p.Kill();
                p.Dispose();
            }
            // If the folder can't be deleted, for example because a file in it is still held open,
            // the resulting IOException is ignored so the test itself does not fail.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}

namespace OBDEREN.Testbench
{
    /// <summary> A test bench outside the program, found through TbAssemblies=. </summary>
    public class TbFromTests : Tba<MixedSignalDevices.DeviceBase, ComInterfaces.ComBase, MixedSignalBoards.BoardBase>
    {
        /// <summary>
        /// Publishes a line that a run can be checked for, then reports initialisation as
        /// successful.
        /// </summary>
        public override bool InitDefault()
        {
            PublishMessage(Observables.Messaging.MsgType.Information, "TbFromTests starts");
            return true;
        }

        /// <summary>
        /// Returns true whatever tbResult is.
        /// </summary>
        public override bool CleanUp(bool tbResult) => true;
    }
}
