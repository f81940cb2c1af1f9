// Stand-in for the maker's device library (OBDEREN.MixedSignalDevices); the device under test
// isn't on these machines.
using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalDevices
{
    public class DeviceBase : MessagePublisher
    {
        public QueuedBackgroundWorker BackgrWorker { get; set; }
        ComBase _com;

        public void SetCommunicator(ComBase com)
        {
            _com = com;
        }

        public void ObjectInit()
        {
            PublishMessage(MsgType.Debug, "Device initialised");
        }
    }
}
