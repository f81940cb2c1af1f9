// Replacement for the maker's messaging library (OBDEREN.Observables.Messaging): the values of the
// message stream.
using System;

namespace OBDEREN.Observables.Messaging
{
    public class BaseObsVal
    {
        public enum StringFormat
        {
            WithTimeStamp,
            WithoutTimeStamp,
            Summary,
            CfgLinePrintFormat,
            CfgLineNoLabelsNoIndexPrintFormat,
        }

        public BaseObsVal(MsgType type, string text)
        {
            Type = type;
            Text = text;
            TimeStamp = DateTime.Now;
        }

        public MsgType Type { get; }
        public string Text { get; }
        public DateTime TimeStamp { get; }

        public string ToString(StringFormat format)
        {
            switch (format)
            {
                case StringFormat.WithTimeStamp:
                    return $"{TimeStamp:HH:mm:ss.fff} {Type}: {Text}";
                case StringFormat.Summary:
                    return $"{TimeStamp:yyyy-MM-dd HH:mm:ss.fff} {Type}: {Text}";
                case StringFormat.CfgLinePrintFormat:
                    return $"{Type}: {Text.Replace(Environment.NewLine, " ")}";
                case StringFormat.CfgLineNoLabelsNoIndexPrintFormat:
                    return Text.Replace(Environment.NewLine, " ");
                default:
                    return $"{Type}: {Text}";
            }
        }

        public override string ToString()
        {
            return ToString(StringFormat.WithoutTimeStamp);
        }

        public bool IsVerbose()
        {
            return Type == MsgType.Nothing || Type == MsgType.Verbose || Type == MsgType.Debug;
        }

        public bool IsError()
        {
            return Type == MsgType.Error;
        }

        public bool IsErrorOrFailure()
        {
            return Type == MsgType.Error || Type == MsgType.Failure;
        }

        public bool IsErrorOrFailureOrWarning()
        {
            return Type.IsFailureOrError() || Type == MsgType.Warning;
        }
    }

    /// <summary>
    /// A message (key: its MsgType, value: its text) or a value published under a name (key: the
    /// name, value: the number).
    /// </summary>
    public class ObsVal<TKey, TValue> : BaseObsVal
    {
        public ObsVal(MsgType type, TKey key, TValue value, string text) : base(type, text)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }
        public TValue Value { get; }
    }
}
