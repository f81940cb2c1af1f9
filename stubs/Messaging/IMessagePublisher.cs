// Replacement for the maker's messaging library (OBDEREN.Observables.Messaging): a publisher of the
// message stream.
using System;

namespace OBDEREN.Observables.Messaging
{
    public interface IMessagePublisher
    {
        IObservable<ObsVal<object, object>> Observable { get; }
        IObserver<ObsVal<object, object>> Observer { get; }
        bool IsObserved { get; }
        void SetObserv(IObservable<ObsVal<object, object>> observable, IObserver<ObsVal<object, object>> observer);
        void PublishMessage(MsgType type, string format, params object[] args);
        void PublishMessage(string name, object value);
    }
}
