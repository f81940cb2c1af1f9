/*
 * Each test writes a C# script into the bench folder and runs it with RunFilePeriodic=, so the
 * program repeats it. The test then checks the console output and the coverage CSV report. The
 * report's name suffix follows the outcome: plain .csv on success, .Warning.csv when coverage
 * passed but a run failed, and .EMErrorTrue.csv when coverage wasn't met.
 */
using System.IO;
using Xunit;

namespace OBDEREN.Testbench.Tests
{
    /// <summary> Periodic runs repeat until the coverage is met, then report. </summary>
    public class CoverageTests
    {
        [Fact]
        public void PeriodicRunRepeatsUntilEverySegmentWasDrawnThenReports()
        {
            using var b = new Bench();
            // The script draws four lists: "code" is 0 to 100 split into 4 parts, "level" is -1 to
            // 1 with a dead band of 0.5 in 4 parts, "mode" has three values and "fixed" always
            // gives 7. A value of fixed other than 7, a level out of range or a level inside the
            // dead band marks the run failed.
            b.Write("cov.cs", "Tb.MinimumRunCnt = 4;\n"
                + "Tb.RandInitEnum(\"mode\", new[] {\"a\",\"b\",\"c\"}, true);\n"
                + "Tb.RandInitDiscreteRange(\"code\", true, 0, 100, 4);\n"
                + "Tb.RandInitContinuousRange(\"level\", false, -1, 1, 0.5, 4);\n"
                + "Tb.RandFix(\"fixed\", 7);\n"
                + "Tb.PublishMessage(MsgType.Information, \"ranges \" + string.Join(\";\", DiscreteRange.InitRange(0, 10, 3).Select(r => $\"{r.LowerLimit}-{r.UpperLimit}\")));\n"
                + "var mode = Tb.RandGet(\"mode\"); var code = (DiscreteRange)Tb.RandGet(\"code\"); var level = Tb.RandGetDouble(\"level\");\n"
                + "Tb.AddVal2List(\"seen\", code.LowerLimit); Tb.AddVal2List(\"modes\", mode);\n"
                + "if (Tb.RandGet(\"fixed\") is not 7 || level < -1 || level >= 1 || level > -0.5 && level < 0.5) Tb.SetFailure();\n"
                + "Tb.PublishMessage(MsgType.Information, $\"RUN {Tb.TbRunCount()} seen={string.Join(\",\", Tb.GetListAsLongs(\"seen\"))} modes={string.Join(\",\", Tb.GetListAsStrings(\"modes\"))}\");\n");
            var (code, output) = b.Tb("RunFilePeriodic=cov.cs", "LogPath=.");
            Assert.Equal(0, code);
            // Four runs numbered 0 to 3 are enough here. MinimumRunCnt is 4 and the run must stop
            // there, once every part has been drawn.
            Assert.DoesNotContain("Information: RUN 4", output);
            // The check is limited to the line printed by the last run. By then its lists must
            // hold every lower limit (0, 25, 50, 75 for 100 split in 4) and all three modes.
            var last = output.Substring(output.IndexOf("Information: RUN 3"));
            Assert.Matches(@"seen=(?=.*\b0\b)(?=.*\b25\b)(?=.*\b50\b)(?=.*\b75\b)", last.Split('\n')[0]);
            Assert.Matches(@"modes=(?=.*a)(?=.*b)(?=.*c)", last.Split('\n')[0]);
            Assert.Contains("Succeeded: All randomization passed!", output);
            // For 0 to 10 in 3 parts, the lower limits fall at 0, 3 and 6, and the last part
            // reaches up to 10.
            Assert.Contains("Information: ranges 0-3;3-6;6-10", output);
            var report = File.ReadAllText(Assert.Single(b.Files("*.cov.cs.log.csv")));
            // The report has one column per run index and a Note column.
            Assert.Contains("Random List Name,0,1,2,3,Note", report);
            // The code row shows hex values with their part's bounds. Its note is RF, whereas
            // level and fixed show RnF. code was initialised with true as the second argument and
            // level with false.
            Assert.Matches(@"\ncode,0x\w+ \(0x\w+ to 0x\w+\),.*,RF", report);
            Assert.Matches(@"\nlevel,.*,RnF", report);
            Assert.Contains("\nfixed,7,7,7,7,RnF", report);
            Assert.Contains("Run results,pass,pass,pass,pass,Overall:PASS", report);
        }

        [Fact]
        public void FailedRunAndUnknownListAreReported()
        {
            using var b = new Bench();
            // Coverage of the two-value list is met within two runs, but run 1 sets a failure, and
            // RandGet of a list never initialised reports an error and gives null.
            b.Write("fail.cs", "Tb.MinimumRunCnt = 2; Tb.RandInitEnum(\"m\", new[] {1, 2}, true); Tb.RandGet(\"m\");\n"
                + "if (Tb.TbRunCount() == 1) Tb.SetFailure();\n"
                + "Tb.PublishMessage(MsgType.Information, \"unknown=\" + (Tb.RandGet(\"unknown\") ?? \"null\"));\n");
            var (_, output) = b.Tb("RunFilePeriodic=fail.cs", "LogPath=.");
            Assert.Contains("RandGet: RandListInfo of list unknown not found. Did you forget to call RandInit...?", output);
            Assert.Contains("Information: unknown=null", output);
            Assert.Contains("Warning: Randomization coverage passed, but overall result failed!", output);
            // Coverage passed but the overall result failed, so the report carries the Warning
            // suffix.
            var report = File.ReadAllText(Assert.Single(b.Files("*.fail.cs.log.Warning.csv")));
            Assert.Contains("Run results,pass,fail,Overall:FAIL", report);
        }

        [Fact]
        public void RangePartsAtAndAcrossTheDeadBandAreKeptAndAStoppedRunStillReports()
        {
            using var b = new Bench();
            // z is split into 4 parts from 0 to 2, but Stop in run 1 ends the series after two
            // draws, before every part could be drawn.
            b.Write("stop.cs", "Tb.RandInitContinuousRange(\"z\", true, 0, 2, 0, 4); Tb.RandGet(\"z\");\n"
                + "Tb.PublishMessage(MsgType.Information, \"parts \" + string.Join(\";\", ContinuousRange.InitRange(0, 2, 0, 4).Concat(ContinuousRange.InitRange(-2, 2, 0.5, 1)).Select(r => $\"{r.LowerLimit}-{r.UpperLimit}\")));\n"
                + "if (Tb.TbRunCount() == 1) Tb.Stop();\n");
            var (_, output) = b.Tb("RunFilePeriodic=stop.cs", "LogPath=.");
            // The trailing newline makes sure nothing follows. -2 to 2 with dead band 0.5 yields
            // two parts, -2 to -0.5 and 0.5 to 2, even though only 1 part was asked for.
            Assert.Contains("Information: parts 0-0.5;0.5-1;1-1.5;1.5-2;-2--0.5;0.5-2\n", output);
            Assert.Contains("EMError: Full coverage of randomization wasn't meet!", output);
            // Coverage was not met, so the report carries the EMErrorTrue suffix. Both runs that
            // did happen still passed.
            var report = File.ReadAllText(Assert.Single(b.Files("*.stop.cs.log.EMErrorTrue.csv")));
            Assert.Contains("Run results,pass,pass,Overall:PASS", report);
        }
    }
}
