// Stand-in for the maker's instrument library (OBDEREN.Instruments); GPIB/VISA instruments aren't
// on these machines. Every instrument created is a simulated meter.
using System;
using System.Collections.Generic;
using System.Linq;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Instruments
{
    public static class InstrumentsHelper
    {
        static readonly string[] SessionTypes = { "GPIB", "TCPIP", "USB", "ASRL" };
        internal static readonly List<SimulatedMeter> Created = new List<SimulatedMeter>();

        public static bool SessionInterfaceSocketSelector { get; set; }

        public static string[] InstrumentSessionTypes()
        {
            return SessionTypes.ToArray();
        }

        public static IInstruments CreateInstrument(int gpibAddr)
        {
            return CreateInstrument($"GPIB0::{gpibAddr}::INSTR");
        }

        public static IInstruments CreateInstrument(string address)
        {
            var meter = new SimulatedMeter(address);
            lock (Created)
                Created.Add(meter);
            return meter;
        }

        public static IInstruments CreateInstrument(string sessionType, string name, string address)
        {
            if (!SessionTypes.Contains(sessionType, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException($"Unknown session type {sessionType} for {name}, known: {string.Join(", ", SessionTypes)}");
            return CreateInstrument(address);
        }

        /// <summary> The addresses of the instruments created and not cleaned up. </summary>
        public static string[] ListInstruments(out string msg)
        {
            string[] list;
            lock (Created)
                list = Created.Select(m => m.Address).ToArray();
            msg = "Instruments: " + (list.Length == 0 ? "none" : string.Join(", ", list));
            return list;
        }
    }

    /// <summary> A meter whose reading is the value applied to its input. </summary>
    public class SimulatedMeter : MessagePublisher, IInstruments
    {
        public SimulatedMeter(string address)
        {
            Address = address;
        }

        public string Address { get; }
        public string Name { get; set; }
        public bool EnableAutoRead { get; set; }
        public double LastResult { get; private set; }

        /// <summary> The value applied to the meter's input. </summary>
        public double Input { get; set; }

        public double ReadDefault()
        {
            LastResult = Input;
            PublishMessage(MsgType.Debug, "{0} read {1}", Name, LastResult);
            return LastResult;
        }

        public void CleanUp()
        {
            lock (InstrumentsHelper.Created)
                InstrumentsHelper.Created.Remove(this);
            PublishMessage(MsgType.Debug, "{0} closed", Name);
        }
    }
}
