/*
 * Checks instruments, math instruments and the board connection by running scripts in order
 * through RunFile= with names separated by ';' or through Exec=. Instruments added in one script
 * become variables in the next script, and removing one makes a later script fail to compile.
 */
using Xunit;

namespace OBDEREN.Testbench.Tests
{
    /// <summary> Instruments, math instruments and the board connection. </summary>
    public class DeviceTests
    {
        const string Say = "Tb.PublishMessage(MsgType.Information, ";

        [Fact]
        public void InstrumentsAreAddedReadAndRemovedAsScriptVariables()
        {
            using var b = new Bench();
            // An integer address becomes a GPIB resource, as the instrument list at 579 shows. An
            // unknown session type is reported as an ArgumentException and AddInstrument returns
            // False.
            b.Write("add.cs", "Tb.AddInstrument(\"V1\", 22); Tb.AddInstrument(\"V2\", \"GPIB0::5::INSTR\"); Tb.AddInstrument(\"TCPIP\", \"V3\", \"TCPIP0::localhost::INSTR\");\n"
                + Say + "\"unknown \" + Tb.AddInstrument(\"SERIAL\", \"V4\", \"x\") + \" \" + string.Join(\",\", Tb.InstrumentSessionTypes()));\n"
                + "Tb.ListInstruments();");
            // Only V1 has EnableAutoRead set, so ReadAllInstruments takes 5 from V1's input while
            // V2's LastResult stays 0. V4 was never added, so ChkInstrument gives False.
            b.Write("read.cs", "V1.Input = 5; V2.Input = 1.5; V1.EnableAutoRead = true; Tb.ReadAllInstruments();\n"
                + Say + "\"read \" + V1.LastResult + \" \" + V2.LastResult + \" \" + Tb.GetInstrument(\"V3\").Name + \" \" + Tb.ChkInstrument(\"V4\")); Tb.RemoveInstrument(\"V1\");");
            // V1 was removed in the previous script, so this script fails to compile with CS0103.
            b.Write("gone.cs", Say + "\"V1 \" + V1);");
            var (_, output) = b.Tb("RunFile=add.cs;read.cs;gone.cs");
            Assert.Contains("AddInstrument: ArgumentException: Unknown session type SERIAL for V4", output);
            Assert.Contains("unknown False GPIB,TCPIP,USB,ASRL", output);
            Assert.Contains("Instruments: GPIB0::22::INSTR, GPIB0::5::INSTR, TCPIP0::localhost::INSTR", output);
            Assert.Contains("read 5 0 V3 False", output);
            Assert.Contains("error CS0103: The name 'V1' does not exist", output);
        }

        [Fact]
        public void MathInstrumentReadsTheDifferenceAndPublishesIt()
        {
            using var b = new Bench();
            // The math instrument V1 Sub V2 becomes known under the name V1SubV2.
            b.Write("cfg.cs", "Tb.AddInstrument(\"V1\", 1); Tb.AddInstrument(\"V2\", 2); Tb.MathInstrumentsCfg(\"V1\", TbBase.MathSelect.Sub, \"V2\");");
            // 5 minus 1.5 gives 3.5, and passing true also publishes it. V2SubV1 was never
            // configured, so reading it gives NaN.
            b.Write("read.cs", "V1.Input = 5; V2.Input = 1.5; " + Say + "\"diff \" + Tb.MathInstrumentsRead(\"V1SubV2\", true) + \" \" + Tb.MathInstrumentsRead(\"V2SubV1\", true));");
            var (_, output) = b.Tb("RunFile=cfg.cs;read.cs");
            Assert.Contains("Information: V1SubV2 = 3.5", output);
            Assert.Contains("Information: diff 3.5 NaN", output);
        }

        [Fact]
        public void ConnectOpensTheLinkOrReportsWhyNot()
        {
            using var b = new Bench();
            // An empty file named "link" serves as the port that Connect opens.
            b.Write("link", "");
            // After a successful connect, Com, Device and Board are all set. A path that doesn't
            // exist, and a Connect with no argument, both return False with a message. The value
            // set under BoardBase_Vref is the one GetVarBoardSpecific("Vref") returns.
            var (_, output) = b.Tb("Exec=" + Say + "\"one \" + Tb.Connect(\"link\") + \" \" + Com.IsConnected + \" \" + Com.ComPort + \" \" + (Device != null) + \" \" + (Board != null));"
                + Say + "\"two \" + Tb.Connect(\"/no/such/port\")); " + Say + "\"three \" + Tb.Connect());"
                + "Tb.SetVar(\"BoardBase_Vref\", 2.5); " + Say + "\"vref \" + Tb.GetVarBoardSpecific(\"Vref\"));");
            Assert.Contains("Board initialised on link", output);
            Assert.Contains("one True True link True True", output);
            Assert.Contains("No Device found on port /no/such/port", output);
            Assert.Contains("two False", output);
            Assert.Contains("No device found to connect!", output);
            Assert.Contains("three False", output);
            Assert.Contains("vref 2.5", output);
        }
    }
}
