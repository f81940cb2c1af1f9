// Stand-in for the maker's instrument library (OBDEREN.Instruments); GPIB/VISA instruments aren't
// on these machines.
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Instruments
{
    public interface IInstruments : IMessagePublisher
    {
        string Name { get; set; }
        bool EnableAutoRead { get; set; }
        double LastResult { get; }
        double ReadDefault();
        void CleanUp();
    }
}
