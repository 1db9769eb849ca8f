// Stand-in for the OPC server's API assemblies (InSAT.MasterOpc.Common, InSAT.OPC, SharedHelpers):
// only the types and members that the driver uses, written from its callers.
using System;

namespace InSAT.MasterOpc.Common
{
    public enum FrameKind { Stream, Response }

    public enum DriverElementTypes { Group }

    public interface IDriverLogger
    {
        void AddMessage(string message);
        void AddFrame(byte[] frame, FrameKind kind, string header);
    }

    public interface IServices
    {
        IDriverLogger Logger { get; }
    }

    public interface IProperty
    {
        string Name { get; }
        object Value { get; }
    }

    public interface IPropertyCollection
    {
        /// <summary>The property of that name, or null.</summary>
        IProperty Find(string name);
    }

    public interface IElementOptions
    {
        string Kind { get; }
        IPropertyCollection Properties { get; }
    }

    /// <summary>The host's side of an item: the driver pushes new values here.</summary>
    public interface IItemCallback
    {
        void OnValue(InSAT.OPC.OpcValue value);
    }

    public interface IReadAnswer
    {
        void OnRead(InSAT.OPC.OpcValue value);
        void OnRead(int error);
    }

    public interface IWriteAnswer
    {
        void OnWrite(int result);
    }

    public interface IHistoricAdviseAnswer
    {
        void OnRead(InSAT.OPC.OpcValue[] values);
        void OnRead(int error);
    }

    public interface IHistorianReadAnswer
    {
        void OnRead(InSAT.OPC.OpcValue[] values, bool moreData);
        void OnRead(int error);
    }

    /// <summary>A running advise; the host cancels it.</summary>
    public interface IHistoricAdvising
    {
        void Cancel();
    }

    public interface IDriverElement
    {
        IDriverElement AddChild(IElementOptions options, IItemCallback callback);
        void RemoveChild(IDriverElement element);
    }

    /// <summary>An element that holds a value: the host reads, writes and asks its history.</summary>
    public interface IDriverItem : IDriverElement
    {
        void Read(IReadAnswer answer);
        void Write(object value, IWriteAnswer answer);
        IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer);
        void HistoryRead(DateTime startTime, DateTime endTime, IHistorianReadAnswer answer);
    }

    public interface IDriver : IDisposable
    {
        IDriverElement AddChild(IElementOptions options, IItemCallback callback);
        void RemoveChild(IDriverElement element);
        void Start();
        void Stop();
    }

    public interface IDescriptionGenerator
    {
        /// <summary>The XML tree of the elements that the configurator offers.</summary>
        string GetDescription();
    }

    public interface IDriverFactory
    {
        IDescriptionGenerator CreateGenerator();
        IDriver CreateDriver();
        IServices Services { get; set; }
    }
}

namespace InSAT.OPC
{
    /// <summary>OPC DA quality codes; several names stand for one code.</summary>
    public enum OpcQuality
    {
        Good = 0xC0,
        GOOD = 0xC0,
        GoodNonSpecific = 0xC0,
        ConfigError = 0x04,
        BadConfigurationError = 0x04,
        CommFailure = 0x18,
        BAD_COMM_FAILURE = 0x18,
        BadSubstituteValue = 0x14
    }

    public class OpcValue
    {
        public OpcValue(object value, OpcQuality quality, DateTime time)
        {
            Value = value;
            Quality = quality;
            Time = time;
        }

        public object Value { get; }
        public OpcQuality Quality { get; }
        public DateTime Time { get; }
    }
}

namespace SharedHelpers
{
    public static class ResultCodes
    {
        public const int S_OK = 0;
        public const int E_FAIL = unchecked((int)0x80004005);
    }
}
