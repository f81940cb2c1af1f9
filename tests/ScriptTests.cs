/*
 * Checks how scripts are queued and run. RunFile lists, suite files and Exec run in a fixed order,
 * and periodic files repeat once per cycle. Load, compile and runtime errors count as failed runs,
 * state set by one script stays visible to later ones, and an error under StopOnError ends the
 * queue. At finds a published Information line and returns its index, so the tests can prove
 * ordering by comparing positions.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace OBDEREN.Testbench.Tests
{
    /// <summary> Running scripts; variables, lists, functions and defines; stop on error. </summary>
    public class ScriptTests
    {
        const string Say = "Tb.PublishMessage(MsgType.Information, ";

        /// <summary>
        /// An absent line fails here with the full output, so a -1 index never reaches an ordering
        /// comparison.
        /// </summary>
        static int At(string output, string text)
        {
            var i = output.IndexOf("Information: " + text);
            Assert.True(i >= 0, $"'{text}' missing in: {output}");
            return i;
        }

        [Fact]
        public void RunFilesSuitesAndScriptCallsRunInOrder()
        {
            using var b = new Bench();
            // RunFile inside a.cs does not run c.cs at once: the expected order is A, "eval 3",
            // then C. C's output still ends up in a.cs's log.
            b.Write("a.cs", Say + "\"A runs\"); Tb.RunFile(\"c.cs\"); " + Say + "\"eval \" + Tb.Eval(\"1+2\"));");
            b.Write("b.cs", Say + "\"B runs\");");
            b.Write("c.cs", Say + "\"C runs\");");
            b.Write("s1.cs", Say + "\"S1 runs\");");
            b.Write("stop.cs", Say + "\"STOP runs\"); Tb.StopAll();");
            b.Write("never.cs", Say + "\"NEVER runs\");");
            // Lines starting with // or # and blank lines are skipped, and a listed file that does
            // not exist is reported and skipped.
            b.Write("suite.txt", "// the suite\n# s1.cs is next\ns1.cs\n\nmissing.cs\n");
            // Expected order: the RunFile list, then the suite, then Exec.
            var (code, output) = b.Tb("RunFile=a.cs;b.cs", "RunFiles=suite.txt", "Exec=" + Say + "\"EXEC runs\");");
            Assert.Equal(0, code);
            Assert.True(At(output, "A runs") < At(output, "eval 3"));
            Assert.True(At(output, "eval 3") < At(output, "C runs"));
            Assert.True(At(output, "C runs") < At(output, "B runs"));
            Assert.True(At(output, "B runs") < At(output, "S1 runs"));
            Assert.True(At(output, "S1 runs") < At(output, "EXEC runs"));
            Assert.Contains("File missing.cs not found, will be skipped...", output);
            Assert.Single(b.Files("*.a.cs.log"));
            Assert.Single(b.Files("*.b.cs.log"));
            Assert.Contains("C runs", File.ReadAllText(b.Files("*.a.cs.log")[0]));

            (code, output) = b.Tb("RunFile=stop.cs;never.cs");
            Assert.Contains("STOP runs", output);
            Assert.DoesNotContain("NEVER runs", output);
        }

        [Fact]
        public void PeriodicFilesRunOncePerCycleInRandomOrder()
        {
            using var b = new Bench();
            foreach (var name in new[] { "p1", "p2", "p3" })
                b.Write(name + ".cs", "Tb.MinimumRunCnt = 1; Tb.RandInitEnum(\"m\", new[] { 1 }, true); Tb.RandGet(\"m\"); " + Say + "\"RUN " + name + "\");");
            b.Write("suite.txt", "p1.cs\np2.cs\n");
            // Two runs of three cycles give six chunks of three. Substring(17) strips
            // "Information: RUN " (13 + 4 characters).
            var cycles = Enumerable.Range(0, 2).SelectMany(_ =>
            {
                var (code, output) = b.Tb("RunFilesPeriodic=suite.txt", "RunFilePeriodic=p3.cs", "OverallCycles=3", "RandPeriodicRun=true");
                Assert.Equal(0, code);
                var runs = output.Split('\n').Where(l => l.StartsWith("Information: RUN ")).Select(l => l.Trim().Substring(17)).ToArray();
                Assert.Equal(9, runs.Length);
                return runs.Chunk(3).Select(c => string.Join(",", c));
            }).ToList();
            // Every cycle holds p1, p2 and p3 once, and at least two cycle orders differ, which
            // shows the order is shuffled.
            Assert.All(cycles, c => Assert.Equal(new[] { "p1", "p2", "p3" }, c.Split(',').OrderBy(n => n)));
            Assert.True(cycles.Distinct().Count() > 1);
        }

        [Fact]
        public void MissingFilesCompileErrorsAndExceptionsAreReportedAsFailedRuns()
        {
            using var b = new Bench();
            b.Write("bad.cs", "var x = 1;\nint y = \"text\";\n");
            b.Write("throw.cs", "throw new InvalidOperationException(\"boom\");");
            var (_, output) = b.Tb("RunFile=nothere.cs;bad.cs;throw.cs");
            Assert.Contains("File nothere.cs not found!", output);
            Assert.Contains("(2,9): error CS0029", output);
            Assert.Contains("InvalidOperationException: boom", output);
            // Only bad.cs and throw.cs give this warning; the file that does not exist is reported
            // without it.
            Assert.Equal(2, output.Split("Warning: Test not passed!").Length - 1);
        }

        [Fact]
        public void VariablesListsFunctionsAndDefinesLastAcrossScripts()
        {
            using var b = new Bench();
            // Prints a class instance, an anonymous object and a dynamic declared in set.cs. "V=7
            // A=1 d=6" must appear in both get.cs and after.cs.
            const string Box = Say + "\"V=\" + box.V + \" A=\" + anon.A + \" d=\" + (d + 1));\n";
            // List l gets 3 and 4 from an array, then 5, then 42 as Eval's last return. "sq" comes
            // from SetFcn and "two" from FcnName plus FcnBody.
            b.Write("set.cs", "public class Box { public int V = 7; } var box = new Box(); var anon = new { A = 1 }; dynamic d = 5;\nvar kept = 5; Tb.SetVar(\"v\", 1); Tb.AddArr2List(\"l\", new[] { 3, 4 }); Tb.AddVal2List(\"l\", 5); Tb.Eval(\"40+2\"); Tb.AddLastReturn2List(\"l\");"
                + "Tb.SetFcn(\"sq\", (Func<object, object>)(o => (int)o * (int)o)); Tb.FcnName = \"two\"; Tb.FcnBody = (Func<object>)(() => 2);");
            // Expected: kept is found in the other scope with a notice, an unknown function
            // returns 0, and the FPGA block compiles. IsDefined reports the command-line FPGA and
            // the script's #define LATER as True.
            b.Write("get.cs", "#define LATER\n" + Box + Say + "$\"kept={kept} v={Tb.GetVar(\"v\")} bw={Tb.GetVar(\"kept\")} l={string.Join(\",\", Tb.GetListAsInts(\"l\"))} sq={Tb.Fcn(\"sq\", 4)} two={Tb.Fcn(\"two\")} none={Tb.Fcn(\"none\")}\");\n"
                + "#if FPGA\n" + Say + "\"FPGA block \" + Tb.IsDefined(\"FPGA\") + Tb.IsDefined(\"LATER\") + Tb.IsDefined(\"OTHER\"));\n#endif\n"
                + "Tb.ClrVar(\"v\"); Tb.ClrFcn(\"sq\"); Tb.GetVar(\"v\"); Tb.Fcn(\"sq\", 1); Tb.ClrAllDefs(); Tb.Defs();");
            // get.cs ended with ClrAllDefs, so this FPGA block must not compile.
            b.Write("after.cs", Box + "#if FPGA\n" + Say + "\"FPGA still\");\n#endif\n");
            var (_, output) = b.Tb("Defines=FPGA;G20", "RunFile=set.cs;get.cs;after.cs");
            Assert.Contains("Defined defines: \nFPGA, G20", output);
            Assert.Contains("kept=5 v=1 bw=5 l=3,4,5,42 sq=16 two=2 none=0", output);
            Assert.Contains("Variable kept doesn't exist in Tb scope but was found in Bw scope with the value 5", output);
            Assert.Contains("Function none doesn't exist! Will return 0", output);
            Assert.Contains("FPGA block TrueTrueFalse", output);
            Assert.Contains("Variable v doesn't exist (neither in Tb nor in Bw scope)!", output);
            Assert.Contains("Function sq doesn't exist!", output);
            Assert.DoesNotContain("FPGA still", output);
            Assert.Equal(2, output.Split("Information: V=7 A=1 d=6").Length - 1);
        }

        [Fact]
        public void StopOnErrorStopsTheQueueRunsTheErrorActionAndFailsTheRun()
        {
            using var b = new Bench();
            // The error action must print after the error line. StopOnError ends the queue before
            // next.cs, marks the run not passed, and leaves a log ending .EMErrorTrue.csv.
            b.Write("stop.cs", "Tb.SetOnErrorAction(() => " + Say + "\"ERROR ACTION\")); Tb.StopOnError(true); Tb.PublishMessage(MsgType.Error, \"broken part\");");
            // With AnalyseErrorFailureMsgs(false), the error and the failure are logged as
            // ignored, so the run passes and next.cs runs.
            b.Write("ignore.cs", "Tb.AnalyseErrorFailureMsgs(false); Tb.PublishMessage(MsgType.Error, \"broken too\"); Tb.PublishMessage(MsgType.Failure, \"failed too\");");
            b.Write("next.cs", Say + "\"NEXT runs\");");
            var (_, output) = b.Tb("RunFile=stop.cs;next.cs");
            Assert.True(output.IndexOf("Error: broken part") < At(output, "ERROR ACTION"));
            Assert.Contains("Execution gracefully stopped on Error:Error: broken part", output);
            Assert.Contains("Test not passed!", output);
            Assert.DoesNotContain("NEXT runs", output);
            Assert.Single(b.Files("*.stop.cs.log.EMErrorTrue.csv"));

            (_, output) = b.Tb("RunFile=ignore.cs;next.cs");
            Assert.Contains("AnalyseErrorFailureMsgs(false): Ignored! (broken too)", output);
            Assert.Contains("AnalyseErrorFailureMsgs(false): Ignored! (failed too)", output);
            Assert.Contains("Test passed!", output);
            Assert.Contains("NEXT runs", output);
        }
    }
}
