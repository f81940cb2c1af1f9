// Stand-in for the maker's board library (OBDEREN.MixedSignalBoards); the mixed-signal board
// isn't on these machines.
using System;
using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalBoards
{
    public class BoardBase : MessagePublisher
    {
        public delegate void RunPrcWaitGetOutputsHandler(out string std, out string err);

        public QueuedBackgroundWorker BackgrWorker { get; set; }
        ComBase _com;

        public Func<string, string, bool> RunPrcWait { get; set; }
        public RunPrcWaitGetOutputsHandler RunPrcWaitGetOutputs { get; set; }

        /// <summary> Board specific variables are named "prefix_name". </summary>
        public string BoardSpecificVarPrefix { get; set; }

        public BoardBase()
        {
            BoardSpecificVarPrefix = GetType().Name;
        }

        public void SetCommunicator(ComBase com)
        {
            _com = com;
        }

        public void Init()
        {
            PublishMessage(MsgType.Information, "Board initialised on {0}", _com?.ComPort);
        }
    }
}
