/*
 * Checks start and shut down. TestbenchType is resolved by short name, full name, generic form or
 * an extra assembly, and the usage text is printed with code 1 otherwise. Parameters are read from
 * arguments, OBDEREN_EXEC and files, and bad values give code 1. The test also checks register
 * enum naming and the closing of instruments, link and log at exit.
 */
using System.Collections.Generic;
using Xunit;

namespace OBDEREN.Testbench.Tests
{
    /// <summary> Start, parameters, the register naming check and shut down. </summary>
    public class StartTests
    {
        [Fact]
        public void StartFindsTheTypeByEachFormOrPrintsTheUsage()
        {
            using var b = new Bench();
            foreach (var name in new[] { "TbMunduinoOBDEREN2947_8_9", "OBDEREN.Testbench.TbMunduinoOBDEREN2947_8_9", "Tba<DeviceBase,ComBase,BoardBase>" })
            {
                // Each name form must start and run Exec the same way.
                var (code, output) = b.Run("TestbenchType=" + name, "Exec=Tb.SetVar(\"a\", 42); Tb.Vars();");
                Assert.Equal(0, code);
                Assert.Contains("a = 42", output);
            }
            var tests = System.IO.Path.Combine(System.AppContext.BaseDirectory, "OBDEREN.Testbench.Tests.dll");
            // TbFromTests is found in the test assembly, which is loaded through TbAssemblies.
            var (found, says) = b.Run("TestbenchType=\"TbFromTests\"", "TbAssemblies=" + tests, "Exec=Tb.Nop();");
            Assert.Equal(0, found);
            Assert.Contains("TbFromTests starts", says);
            foreach (var args in new[] { new string[0], new[] { "TestbenchType=TbNone" } })
            {
                var (code, output) = b.Run(args);
                Assert.Equal(1, code);
                Assert.Contains("Usage:", output);
            }
        }

        [Fact]
        public void ParametersComeFromArgumentsEnvironmentAndFiles()
        {
            using var b = new Bench();
            // Lines starting with // or # are skipped, so x is never set. One line can hold
            // several parameters.
            b.Write("p.txt", "// settings of the second pass\n# Exec=Tb.SetVar(\"x\",1);\nExec=\"Tb.Vars(); Tb.Defs();\" Defines=FROMFILE\n");
            // This Exec sets b, reads p.txt and re-runs the commands, so the file's Exec and
            // Defines act in the same start.
            var env = new Dictionary<string, string> { ["OBDEREN_EXEC"] = "Tb.SetVar(\"b\", 7); Tb.ParseParametersFile(\"p.txt\"); Tb.ExecuteCommandsReParse();" };
            var (code, output) = b.Run(new[] { "TestbenchType=TbMunduinoOBDEREN2947_8_9" }, env);
            Assert.Equal(0, code);
            Assert.Contains("b = 7", output);
            Assert.Contains("FROMFILE", output);
            Assert.DoesNotContain("x = 1", output);

            (code, output) = b.Tb("Exec=Tb.PublishMessage(MsgType.Warning, Tb.ParseParameters(\"foo\") + \"|\" + Tb.ParseParameters(\"RunFile=\\\"a b.cs\\\" Silent=true\") + \"|\" + string.Join(\"|\", Tb.RunFiles) + \"|\" + Tb.Silent);");
            Assert.Contains("Warning: False|True|a b.cs|True", output);
            (code, output) = b.Tb("Foo=1");
            Assert.Equal(1, code);
            Assert.Contains("Following parameters couldn't be parsed", output);
            (code, output) = b.Tb("Verbose=maybe", "Silent=false", "Exec=Tb.SetVar(\"a\", 42); Tb.Vars();");
            Assert.Equal(1, code);
            Assert.Contains("Failure at: Verbose=maybe", output);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Failure at:"));
            Assert.DoesNotContain("a = 42", output);
            (code, output) = b.Tb("LogFile=bad.txt", "LogFileBackupPath=bk", "Silent=maybe");
            Assert.Equal(1, code);
            Assert.DoesNotContain("Unhandled", output);
            Assert.Single(b.Files("*bad.txt.log.gz", b.Path("bk")));
            Assert.Contains("bad.txt,Passed", System.IO.File.ReadAllText(Assert.Single(b.Files("*.csv", b.Path("bk")))));
            (code, output) = b.Tb("OverallCycles=two");
            Assert.Equal(1, code);
            Assert.Contains("Error parsing OverallCycles: two", output);
        }

        [Fact]
        public void RegisterNamesAreChecked()
        {
            using var b = new Bench();
            // Good passes. Swapped fails because OFS_7_0 sits where OFS_15_8 is expected. Short
            // fails because BAD_3 has a single number instead of a range.
            var (_, output) = b.Tb("Exec=enum Good { CTRL, GAIN_15_8, GAIN_7_0 } enum Swapped { OFS_7_0, OFS_15_8 } enum Short { BAD_3 } "
                + "Tb.SetVar(\"r\", new[] { Tb.RegsBitOffsetCheck<Good>(), Tb.RegsBitOffsetCheck<Swapped>(), Tb.RegsBitOffsetCheck<Short>() }); Tb.Vars();");
            Assert.Contains("r = {True, False, False}", output);
            Assert.Contains("Expected:OFS_15_8 real_name:OFS_7_0 (!!!)", output);
            Assert.Contains("Naming convention violation: BAD_3", output);
        }

        [Fact]
        public void ShutDownClosesLogAndLinkAndRemovesInstruments()
        {
            using var b = new Bench();
            b.Write("link", "");
            // REMOVE_INSTR_ON_DISPOSE makes shut down close V1, and the empty file "link" is the
            // connect target. With no date folder, the summary lands at bk/P.csv, named by the
            // prefix.
            var (code, output) = b.Tb("Verbose=true", "Defines=REMOVE_INSTR_ON_DISPOSE", "LogFile=main", "LogFilePrefix=P", "LogFileBackupPath=bk",
                "LogFileBackupPathAddDate=false", "Exec=Tb.AddInstrument(\"V1\", 3); Tb.Connect(\"link\");");
            Assert.Equal(0, code);
            Assert.Contains("V1 closed", output);
            Assert.Contains("Disconnected from link", output);
            Assert.Single(b.Files("*main.log.gz", b.Path("bk")));
            Assert.Contains("main,Passed", System.IO.File.ReadAllText(b.Path("bk/P.csv")));
        }
    }
}
