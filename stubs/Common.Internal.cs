// Stand-in for the host's Common.Internal contracts: the logger, the device instance
// interfaces, the connected-device list and the resolver interfaces that features pick by
// product id. Written from how src/ calls them.
using System;
using System.Collections.Generic;
using Contract.Common;

namespace Common.Internal
{
    public interface ITextLogger
    {
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public interface IDeviceInstance
    {
        uint Vendor_ID { get; }
        uint Product_ID { get; }
        uint Base_Product_ID { get; }
    }

    public interface IKeyboardInstance
    {
    }

    public interface ISupportedBasicEffectInstance
    {
    }

    public interface IThreadSafeList<T> : IEnumerable<T>
    {
        void Add(T item);
        bool Remove(T item);
    }

    public interface IFeatureResolver<T>
    {
        bool Add(ref T item);
        bool Delete(T item);
        bool Get(ref T item);
        bool Set(T item);
    }

    /// <summary>Writes to and reads from the device; Id is the product id it serves, 0 for any.</summary>
    public interface IDeviceFeatureResolver<T> : IFeatureResolver<T>
    {
        uint Id { get; }
    }

    /// <summary>Stored settings; Id is the product id it serves, 0 for any.</summary>
    public interface IDataFeatureResolver<T> : IFeatureResolver<T>
    {
        uint Id { get; }
    }

    public interface ICallbackResolver<T>
    {
        uint Id { get; }
        bool GetWithXmlParam(ref T item);
        bool RegisterCallback(Device device, Action<byte, string> callback);
        bool UnregisterCallback(Device device);
    }

    public interface IGenericCallbackResolver<T>
    {
        uint Id { get; }
        bool RegisterGenericCallback(Device device, Action<byte, string> callback);
        bool UnregisterGenericCallback(Device device);
    }
}
