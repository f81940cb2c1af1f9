/*
 * Drives the oven three ways. The first goes over XML-RPC against oven_server.py. The second goes
 * through command, set and get text files once t_mgt.py is copied next to the script and
 * OvenServerRun is called. The third goes through an svn working copy where each client file holds
 * a temperature. Each test builds script text from the Say prefix and runs it through the bench.
 * It then checks the Information lines the scripts publish and the log, text or repository files
 * left behind.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace OBDEREN.Testbench.Tests
{
    /// <summary> The oven over XML-RPC and over file IO; oven clients over svn. </summary>
    public class OvenTests
    {
        /// <summary>
        /// The caller closes each use with the message expression and ')'.
        /// </summary>
        const string Say = "Tb.PublishMessage(MsgType.Information, ";

        [Fact]
        public void OvenOverXmlRpcReachesItsSetPointAndSweepsTemperatures()
        {
            using var b = new Bench();
            var port = Bench.FreePort();
            var oven = b.StartServer("oven_server.py", port.ToString(), "20");
            // MinimumRunCnt 1 and a single-value random enum give one pass per temperature. With
            // Temperatures=25;30.0 the file logs "at 25" and "at 30" and leaves one log named for
            // each temperature.
            b.Write("t.cs", "Tb.MinimumRunCnt = 1; Tb.RandInitEnum(\"m\", new[] { 1 }, true); Tb.RandGet(\"m\"); " + Say + "\"at \" + Tb.OvenGetTemperature());");
            var uri = "Tb.OvenUri = \"http://127.0.0.1:" + port + "\"; Tb.OvenAllowedAbsSetErr = 0.5;";
            var calls = Say + "\"active \" + Tb.OvenSetActive(true)); " + Say + "\"set \" + Tb.OvenSetTemperature(30, true, 1)); " + Say + "\"temp \" + Tb.OvenGetTemperature());";
            // de_DE.UTF-8 uses a decimal comma, so "30.0" must still parse as 30 and the
            // temperatures must still print as 25 and 30.
            var (code, output) = b.Run(new[] { "TestbenchType=TbMunduinoOBDEREN2947_8_9", "TimeStamp=false", "Exec=" + uri + calls, "Temperatures=25;30.0", "RunFilePeriodic=t.cs" },
                new Dictionary<string, string> { ["LANG"] = "de_DE.UTF-8" });
            Assert.Equal(0, code);
            Assert.Contains("Information: active True", output);
            Assert.Contains("Information: set True", output);
            Assert.Contains("Information: temp 30", output);
            Assert.Contains("Information: at 25", output);
            Assert.Contains("Information: at 30", output);
            Assert.Single(b.Files("*.T25dC_t.cs.log"));
            Assert.Single(b.Files("*.T30dC_t.cs.log"));

            // After the server is killed, the same calls are expected to give a response-parse
            // message and False from both OvenSetActive and OvenSetTemperature.
            oven.Kill();
            oven.WaitForExit();
            (_, output) = b.Tb("Exec=" + uri + calls);
            Assert.Contains("couldn't parse result: <methodResponse>", output);
            Assert.Contains("Information: active False", output);
            Assert.Contains("Information: set False", output);
        }

        [Fact]
        public void OvenOverFileIoFollowsTheCommandAndSetFiles()
        {
            using var b = new Bench();
            File.Copy(System.IO.Path.Combine(System.AppContext.BaseDirectory, "t_mgt.py"), b.Path("t_mgt.py"));
            // The one script checks three things: the set point and its read-back, that
            // oven_cmd.txt reads OFF after deactivation, and that oven_get.txt stops growing
            // within a second of OvenServerKill.
            b.Write("f.cs", "Tb.OvenServerCmdFile = \"oven_cmd.txt\"; Tb.OvenServerTempsSetFile = \"oven_set.txt\"; Tb.OvenServerTempsGetFile = \"oven_get.txt\";\n"
                + "Tb.OvenServerUseFileIO = true; Tb.OvenAllowedAbsSetErr = 0.5; Tb.OvenServerRun();\n"
                + Say + "\"set \" + Tb.OvenSetActive(true) + Tb.OvenSetTemperature(30, true, 1) + \" \" + Tb.OvenGetTemperature());\n"
                + Say + "\"off \" + Tb.OvenSetActive(false) + File.ReadAllText(\"oven_cmd.txt\"));\n"
                + "Tb.OvenServerKill(); var n = File.ReadAllLines(\"oven_get.txt\").Length; Tb.SleepSeconds(1);\n"
                + Say + "\"ended \" + (n == File.ReadAllLines(\"oven_get.txt\").Length));");
            var (_, output) = b.Tb("RunFile=f.cs");
            Assert.Contains("Information: set TrueTrue 30", output);
            Assert.Contains("Information: off TrueOFF", output);
            Assert.Contains("Information: ended True", output);
            // The set file holds only the last set point, with no newline.
            Assert.Equal("30", File.ReadAllText(b.Path("oven_set.txt")));

            // Keeps only the first line (the three file names) and starts the server without
            // killing it. The get file must reach 1 to 10 lines and not grow after the run ends.
            b.Write("f.cs", File.ReadAllText(b.Path("f.cs")).Split('\n')[0] + "\nTb.OvenServerUseFileIO = true; Tb.OvenServerRun(); Tb.SleepSeconds(0.5);");
            b.Tb("RunFile=f.cs");
            var lines = File.ReadAllLines(b.Path("oven_get.txt")).Length;
            Assert.InRange(lines, 1, 10);
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(lines, File.ReadAllLines(b.Path("oven_get.txt")).Length);
        }

        [Fact]
        public void OvenClientsShareTheOvenThroughSvn()
        {
            using var b = new Bench();
            // ra-1.txt starts empty, and ra1.txt and ra2.txt hold client temperatures of 25.0 and
            // 30.0.
            b.Sh("svnadmin create repo && svn checkout -q file://$PWD/repo wc && touch wc/ra-1.txt && printf 25.0 > wc/ra1.txt && printf 30.0 > wc/ra2.txt"
                + " && svn add -q wc/*.txt && svn commit -q -m clients wc");
            // OvenClientBusy(true, 25) writes 25.0 into ra-1.txt. With OvenTimeout 4, the first
            // wait times out because ra2.txt still reads 30.0. Once ra2.txt is rewritten to 25.0,
            // the second wait returns True, and OvenClientBusy(false, 0) empties ra-1.txt.
            b.Write("wc/o.cs", "Tb.SvnPassword = \"sesame\"; Tb.OvenTimeout = 4;\n"
                + Say + "\"busy \" + Tb.OvenClientBusy(true, 25) + File.ReadAllText(Path.Combine(Bw.ScriptSearchPath, \"ra-1.txt\")));\n"
                + Say + "\"wait \" + Tb.OvenClientsWait(25));\n"
                + "File.WriteAllText(Path.Combine(Bw.ScriptSearchPath, \"ra2.txt\"), \"25.0\"); " + Say + "\"wait again \" + Tb.OvenClientsWait(25));\n"
                + Say + "\"free \" + Tb.OvenClientBusy(false, 0) + File.ReadAllText(Path.Combine(Bw.ScriptSearchPath, \"ra-1.txt\")).Length);\n"
                + Say + "\"host \" + Tb.ReadHostName());\n"
                + Say + "\"exit \" + Tb.RunPrcWait(\"sh\", \"-c \\\"exit 3\\\"\") + Tb.RunPrcGetLastExitCode() + Tb.RunPrcWait(\"sh\", \"-c \\\"echo oops >&2\\\"\") + Tb.RunPrcGetLastExitCode());");
            var (_, output) = b.Tb("ScriptPath=wc", "Verbose=true", "RunFile=o.cs");
            Assert.Contains("Information: busy True25.0", output);
            Assert.Contains("Client ra2.txt is still running on 30.0 dC", output);
            Assert.Contains("OvenWaitForClients: time out", output);
            Assert.Contains("Information: wait False", output);
            Assert.Contains("Information: wait again True", output);
            Assert.Contains("Information: free True0", output);
            Assert.Contains("--password \"***\"", output);
            // Past the first busy line, with "Agrs:" removed, the password may appear only masked.
            Assert.DoesNotContain("sesame", output.Replace("Agrs:", "").Split("Information: busy")[1]);
            Assert.Contains("Information: host " + b.Sh("hostname").Trim(), output);
            // RunPrcWait gives False both for exit code 3 and for an exit code of 0 with stderr
            // output, and the stderr text appears as "Execution failed:oops".
            Assert.Contains("Information: exit False3False0", output);
            Assert.Contains("Execution failed:oops", output);
            Assert.Contains("Committed revision 3.", output);

            // A hostname script placed first on PATH prints raspberrypi3 in place of the real
            // name. The run through 26 and 28 must then commit 26.0 as revision 2 of ra3.txt
            // without SVN failures.
            b.Sh("svnadmin create repo3 && svn checkout -q file://$PWD/repo3 wc3 && touch wc3/ra3.txt && svn add -q wc3/ra3.txt && svn commit -q -m client wc3"
                + " && mkdir bin && printf '#!/bin/sh\\necho raspberrypi3\\n' > bin/hostname && chmod +x bin/hostname");
            b.Write("wc3/per.cs", "Tb.MinimumRunCnt = 1; Tb.RandInitEnum(\"m\", new[] { 1 }, true); Tb.RandGet(\"m\");");
            var port = Bench.FreePort();
            b.StartServer("oven_server.py", port.ToString(), "20");
            (_, output) = b.Run(new[] { "TestbenchType=TbMunduinoOBDEREN2947_8_9", "ScriptPath=wc3", "Temperatures=26;28", "RunFilePeriodic=per.cs",
                "Exec=Tb.OvenUri = \"http://127.0.0.1:" + port + "\";" }, new Dictionary<string, string> { ["PATH"] = b.Path("bin") + ":" + System.Environment.GetEnvironmentVariable("PATH") });
            Assert.DoesNotContain("SVN commands failed", output);
            Assert.Equal("26.0", b.Sh("svn cat -r 2 file://$PWD/repo3/ra3.txt"));
        }
    }
}
