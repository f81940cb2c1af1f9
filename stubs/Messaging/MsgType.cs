// Replacement for the maker's messaging library (OBDEREN.Observables.Messaging): message levels.
namespace OBDEREN.Observables.Messaging
{
    /// <summary>
    /// Message levels, lowest first. Info, Notify and Pass are other names of one level each.
    /// EMError is an error of the reporting itself (mail, coverage report): shown like an error,
    /// but not one that the error analysis of the message stream stops or mails on.
    /// </summary>
    public enum MsgType
    {
        Nothing,
        Verbose,
        Debug,
        Status,
        Information,
        Info = Information,
        Notification,
        Notify = Notification,
        Correct,
        Succeeded,
        Pass = Succeeded,
        Warning,
        Failure,
        EMError,
        Error,
    }

    public static class MsgTypeExtension
    {
        public static bool IsFailureOrError(this MsgType type)
        {
            return type == MsgType.Failure || type == MsgType.EMError || type == MsgType.Error;
        }
    }
}
