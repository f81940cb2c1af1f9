// Stand-in for the maker's board link library (OBDEREN.ComInterfaces); the USB/serial hardware
// isn't on these machines. The link is the file or device that Open is given.
using System;
using System.IO;
using System.Linq;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.ComInterfaces
{
    public class ComBase : MessagePublisher
    {
        FileStream _link;

        public QueuedBackgroundWorker BackgrWorker { get; set; }
        public string ComPort { get; private set; }
        public bool ForceReconnect { get; set; }
        public bool IsConnected => _link != null;

        /// <summary> Tries the serial devices present (/dev/ttyUSB*, /dev/ttyACM*) in turn. </summary>
        public bool Open()
        {
            var ports = Directory.GetFiles("/dev", "ttyUSB*").Concat(Directory.GetFiles("/dev", "ttyACM*")).OrderBy(p => p);
            return ports.Any(Open);
        }

        /// <summary> Opens the path as the link; connected when it opens. </summary>
        public bool Open(string port)
        {
            Close();
            try
            {
                _link = new FileStream(port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                ComPort = Path.GetFileName(port);
                PublishMessage(MsgType.Information, "Connected to {0}", port);
                return true;
            }
            catch (Exception ex)
            {
                PublishMessage(MsgType.Debug, "Couldn't open {0}: {1}", port, ex.Message);
                return false;
            }
        }

        public override void Close()
        {
            if (_link == null)
                return;
            _link.Dispose();
            _link = null;
            PublishMessage(MsgType.Debug, "Disconnected from {0}", ComPort);
        }
    }
}
