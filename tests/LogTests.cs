/*
 * Runs the program with the console and log options and checks what reaches the console, the
 * per-script log file and its CSV report. It also checks the gzipped backups in a dated folder and
 * the summary CSV, how a log file is named when its usual name is locked, and what happens when a
 * backup can't be written.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace OBDEREN.Testbench.Tests
{
    /// <summary> Console and log files; backups and summaries. </summary>
    public class LogTests
    {
        /// <summary>
        /// The three messages are at the Information, Warning and Debug levels. The braces in "info
        /// {x}" must come out literally.
        /// </summary>
        const string Messages = "Tb.PublishMessage(MsgType.Information, \"info {x}\"); Tb.PublishMessage(MsgType.Warning, \"warn\"); Tb.PublishMessage(MsgType.Debug, \"dbg\");";

        [Fact]
        public void ConsoleFilterAndOneLogPerRunFile()
        {
            using var b = new Bench();
            b.Write("m.cs", Messages);
            // Silent hides Information but still shows Warning. Verbose also shows Debug.
            var (_, output) = b.Tb("RunFile=m.cs", "Silent=true");
            Assert.Contains("Warning: warn", output);
            Assert.DoesNotContain("info {x}", output);
            (_, output) = b.Tb("RunFile=m.cs", "Verbose=true");
            Assert.Contains("Information: info {x}", output);
            Assert.Contains("Debug: dbg", output);
            (_, output) = b.Run("TestbenchType=TbMunduinoOBDEREN2947_8_9", "RunFile=m.cs", "LogFilePrefix=PFX", "LogPath=.");
            Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} Information: info {x}", output);
            Assert.DoesNotContain("Debug: dbg", output);

            var log = Assert.Single(b.Files("PFX*.m.cs.log"));
            // The log name is the prefix, then yyyyMMdd_HHmmss, then the script name and ".log".
            Assert.Matches(@"PFX\d{8}_\d{6}\.m\.cs\.log$", log);
            var text = File.ReadAllText(log);
            Assert.Contains("Information: info {x}", text);
            Assert.DoesNotContain("dbg", text);
            // The report carries the EMError suffix because the script never met any randomization
            // coverage.
            Assert.Single(b.Files("PFX*.m.cs.log.EMError.csv"));
        }

        [Fact]
        public void LogsAreBackedUpWithReportAndSummary()
        {
            using var b = new Bench();
            // CSVSummaryAdditionalValues adds a summary column named Board, filled with that
            // variable's value, B7.
            b.Write("m.cs", Messages + " Tb.SetVar(\"CSVSummaryAdditionalValues\", new[] { \"Board\" }); Tb.SetVar(\"Board\", \"B7\");");
            b.Write("extra.log", "extra");
            // The logs are gzipped into bk/<today's yyyyMMdd> and, because
            // LogFileDeleteAfterBackup=true, the originals are deleted. Exec also backs up and
            // copies extra.log.
            var (code, _) = b.Tb("LogFilePrefix=PFX", "ScriptPath=.", "LogFileBackupPath=bk", "LogFileDeleteAfterBackup=true", "RunFile=m.cs",
                "Exec=Tb.BackupFiles(\"extra.log\", false, false); Tb.CopyFile(\"extra.log\", \"copy.txt\", true);");
            Assert.Equal(0, code);
            var dated = b.Path("bk/" + DateTime.Now.ToString("yyyyMMdd"));
            var gz = Assert.Single(b.Files("PFX*.m.cs.log.gz", dated));
            Assert.Contains("Warning: warn", Gunzip(gz));
            // The EndsWith filter keeps only names that really end in .log, so no uncompressed log
            // may remain.
            Assert.DoesNotContain(b.Files("PFX*.m.cs.log"), f => f.EndsWith(".log"));
            Assert.Contains("Full coverage of randomization wasn't meet!", File.ReadAllText(Assert.Single(b.Files("PFX*.m.cs.log.EMError.csv", dated))));
            var summary = File.ReadAllLines(b.Path("bk/PFX.csv"));
            Assert.Equal("filename,result,started at,run time,backup log file,report file,Board", summary[0]);
            // The script ran as Failed because its report is the EMError one.
            Assert.StartsWith("m.cs,Failed,", summary[1]);
            Assert.EndsWith(".m.cs.log.EMError.csv,B7", summary[1]);
            Assert.Equal("extra", Gunzip(Assert.Single(b.Files("extra.log.gz", dated))));
            Assert.Equal("extra", File.ReadAllText(b.Path("copy.txt")));

            b.Write("old.log", "old");
            (code, var output) = b.Tb("LogFileBackupPath=bk2", "Exec=Tb.SetVar(\"saved\", Tb.BackupFiles(false)); Tb.Vars();");
            Assert.Contains("saved = True", output);
            Assert.Equal("old", Gunzip(Assert.Single(b.Files("old.log.gz", b.Path("bk2")))));
        }

        [Fact]
        public void LogOpensUnderACounterWhenLockedWithoutTheDateAndNotWhenCancelled()
        {
            using var b = new Bench();
            // The dated name lk.log is held open for both the current second and the next one, so
            // the program can't use it even if the clock ticks in between and must fall back to
            // the counter name lk_0.
            var (code, output) = b.Tb("Exec=var now = DateTime.Now; var locks = new[] { now, now.AddSeconds(1) }.Select(t => File.Open(t.ToString(\"yyyyMMdd_HHmmss.\") + \"lk.log\", FileMode.Create, FileAccess.Write, FileShare.None)).ToList();\n"
                + "Tb.InvokeLogFile(\"lk\", \".\", true); var opened = Path.GetFileName(Tb.CurrentLogFile); locks.ForEach(f => f.Dispose());\n"
                + "Tb.InvokeLogFile(\"nd\", \".\", false); opened += \" \" + Path.GetFileName(Tb.CurrentLogFile);\n"
                + "Bw.CancelCurrent(false); Tb.InvokeLogFile(\"cn\"); Tb.PublishMessage(MsgType.Information, opened + \" \" + (Tb.CurrentLogFile ?? \"none\"));");
            Assert.Equal(0, code);
            Assert.Matches(@"Information: \d{8}_\d{6}\.lk_0\.log nd\.log none", output);
            Assert.StartsWith("New program invoke at:", File.ReadAllText(b.Path("nd.log")));
        }

        static string Gunzip(string file)
        {
            // Reads a whole gzip file as text.
            using var reader = new StreamReader(new GZipStream(File.OpenRead(file), CompressionMode.Decompress));
            return reader.ReadToEnd();
        }

        [Fact]
        public void BackupIntoAFolderThatCannotBeWrittenIsReportedAndKeepsTheLog()
        {
            using var b = new Bench();
            b.Write("m.cs", Messages);
            // "file" is an ordinary file, so the backup folder file/bk can't be created. The
            // failure is reported, and the log is kept despite LogFileDeleteAfterBackup.
            b.Write("file", "not a folder");
            var (_, output) = b.Tb("RunFile=m.cs", "LogPath=.", "LogFileBackupPath=file/bk", "LogFileDeleteAfterBackup=true");
            Assert.Contains(".m.cs.log couldn't be saved:", output);
            Assert.Single(b.Files("*.m.cs.log"));
        }
    }
}
