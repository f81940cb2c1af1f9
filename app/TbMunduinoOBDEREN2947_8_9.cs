using OBDEREN.ComInterfaces;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;

namespace OBDEREN.Testbench
{
    /// <summary>
    /// The test bench of the Munduino board: board link, board and device as the stand-ins give them.
    /// </summary>
    public class TbMunduinoOBDEREN2947_8_9 : Tba<DeviceBase, ComBase, BoardBase>
    {
        public override bool InitDefault()
        {
            Init();
            return true;
        }

        public override bool CleanUp(bool tbResult)
        {
            ComB?.Close();
            return true;
        }
    }
}
