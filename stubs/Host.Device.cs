// Stand-ins for the host's device resolvers. There is no device here: what a resolver writes
// is kept as the device's current state, per connected device, and Get reads it back. The
// generic resolver answers from the driver's parameter table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Common.DeviceDetection;
using Common.MappingsLib;
using Contract.Common;
using Contract.DeviceFeatureLib;
using Contract.MappingsLib;
using Contract.MappingStateLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RzCtlMW;

namespace Common.Internal
{
    /// <summary>
    /// Writes reach only a connected device. A resolver serves one product, so a read that names
    /// no device answers for the device it last wrote to.
    /// </summary>
    public class DeviceFeatureResolver<T> : IDeviceFeatureResolver<T> where T : IFeature
    {
        private readonly Dictionary<string, string> _state = new Dictionary<string, string>();
        private readonly HostDeviceDetection _detection;
        protected readonly ITextLogger _logger;
        private string _lastKey;

        public DeviceFeatureResolver(HostDeviceDetection detection, ITextLogger logger)
        {
            _detection = detection;
            _logger = logger;
        }

        public uint Id { get { return 0; } }

        public bool Add(ref T item) { return Set(item); }

        public bool Set(T item)
        {
            return item != null && Write(item.Device, typeof(T).Name, item);
        }

        public bool Get(ref T item)
        {
            var json = Read(item?.Device, typeof(T).Name);
            if (json == null)
            {
                return false;
            }
            MemoryStore.CopyInto(JsonConvert.DeserializeObject<T>(json), item);
            return true;
        }

        public bool Delete(T item)
        {
            lock (_state)
            {
                return item?.Device != null && _state.Remove(Key(item.Device, typeof(T).Name));
            }
        }

        /// <summary>What the device holds now, or default when nothing was written to it.</summary>
        public TState Current<TState>(Device device, string what = null)
        {
            var json = Read(device, what ?? typeof(TState).Name);
            return json == null ? default(TState) : JsonConvert.DeserializeObject<TState>(json);
        }

        protected bool Write(Device device, string what, object value)
        {
            if (!_detection.IsConnected(device))
            {
                _logger.Error("Device write refused, device not connected: {0}", device);
                return false;
            }
            var json = JsonConvert.SerializeObject(value);
            lock (_state)
            {
                _lastKey = Key(device, "");
                _state[Key(device, what)] = json;
            }
            _logger.Info("Device <- {0}: {1}", what, MemoryStore.Describe(value));
            return true;
        }

        private string Read(Device device, string what)
        {
            string json;
            lock (_state)
            {
                var key = device != null ? Key(device, what) : _lastKey + what;
                return _state.TryGetValue(key, out json) ? json : null;
            }
        }

        private static string Key(Device device, string what)
        {
            return $"{device.Vendor_ID:X4}:{device.Product_ID:X4}:{device.Handle}|{what}";
        }
    }

    /// <summary>The device's key mappings, its mapping state and its function-key lock.</summary>
    public class DeviceMappingsResolver : DeviceFeatureResolver<Mappings>, IDeviceMappingsResolver, IDeviceMappingsFunctionLock
    {
        public DeviceMappingsResolver(HostDeviceDetection detection, ITextLogger logger) : base(detection, logger)
        {
        }

        public bool Set(MappingState item)
        {
            return item != null && Write(item.Device, nameof(MappingState), item);
        }

        public bool SetFunctionLock(Device device, bool state)
        {
            return Write(device, "FunctionLock", state);
        }
    }

    /// <summary>
    /// Generic device requests: a JSON request {"Param": name} reads or writes that parameter of
    /// the device as JSON; the XML form reads the parameter named in ParamName. Callbacks are
    /// kept per device and called with what the firmware reports.
    /// </summary>
    public class GenericDeviceResolver : IDeviceFeatureResolver<DeviceFeature>, ICallbackResolver<DeviceFeature>, IGenericCallbackResolver<DeviceFeature>
    {
        private readonly Dictionary<string, Action<byte, string>> _callbacks = new Dictionary<string, Action<byte, string>>();
        private readonly Dictionary<string, Action<byte, string>> _genericCallbacks = new Dictionary<string, Action<byte, string>>();

        public uint Id { get { return 0; } }

        public bool Add(ref DeviceFeature item) { return Set(item); }

        public bool Delete(DeviceFeature item) { return false; }

        public bool Get(ref DeviceFeature item)
        {
            var request = Request(item);
            var value = request == null ? null : Read(item.Device, (string)request["Param"], request);
            if (value == null)
            {
                return false;
            }
            item.DataAsString = JsonConvert.SerializeObject(value);
            return true;
        }

        public bool Set(DeviceFeature item)
        {
            var request = Request(item);
            var type = RzCtl_ManagedWrapper.ParamType((string)request?["Param"]);
            return type != null && RzCtl_ManagedWrapper.FirmwareSet((ushort)item.Device.Vendor_ID, (ushort)item.Device.Product_ID, (ulong)item.Device.Handle, (string)request["Param"], request.ToObject(type));
        }

        public bool GetWithXmlParam(ref DeviceFeature item)
        {
            var type = RzCtl_ManagedWrapper.ParamType(item?.ParamName);
            if (type == null || item.Device == null)
            {
                return false;
            }
            var serializer = new XmlSerializer(type);
            var request = string.IsNullOrEmpty(item.DataAsString) ? null : serializer.Deserialize(new StringReader(item.DataAsString));
            var value = RzCtl_ManagedWrapper.FirmwareGet((ushort)item.Device.Vendor_ID, (ushort)item.Device.Product_ID, (ulong)item.Device.Handle, item.ParamName, request);
            if (value == null)
            {
                return false;
            }
            var stream = new MemoryStream();
            serializer.Serialize(stream, value);
            item.DataAsString = Encoding.ASCII.GetString(stream.ToArray());
            return true;
        }

        public bool RegisterCallback(Device device, Action<byte, string> callback) { return Register(_callbacks, device, callback); }
        public bool UnregisterCallback(Device device) { return Unregister(_callbacks, device); }
        public bool RegisterGenericCallback(Device device, Action<byte, string> callback) { return Register(_genericCallbacks, device, callback); }
        public bool UnregisterGenericCallback(Device device) { return Unregister(_genericCallbacks, device); }

        /// <summary>Calls every callback registered for the device with what the firmware reports.</summary>
        public void Notify(Device device, byte code, string data)
        {
            Action<byte, string> callback;
            lock (_callbacks)
            {
                if (_callbacks.TryGetValue(MemoryStore.DeviceKey(device), out callback))
                {
                    callback(code, data);
                }
                if (_genericCallbacks.TryGetValue(MemoryStore.DeviceKey(device), out callback))
                {
                    callback(code, data);
                }
            }
        }

        private static JObject Request(DeviceFeature item)
        {
            if (item?.Device == null || item.ParamType != ParamType.ParamCustomJSON || string.IsNullOrEmpty(item.DataAsString))
            {
                return null;
            }
            var request = JObject.Parse(item.DataAsString);
            return request["Param"] == null ? null : request;
        }

        private static object Read(Device device, string name, JObject request)
        {
            var type = RzCtl_ManagedWrapper.ParamType(name);
            return type == null ? null : RzCtl_ManagedWrapper.FirmwareGet((ushort)device.Vendor_ID, (ushort)device.Product_ID, (ulong)device.Handle, name, type.IsValueType ? request.ToObject(type) : null);
        }

        private bool Register(Dictionary<string, Action<byte, string>> callbacks, Device device, Action<byte, string> callback)
        {
            lock (_callbacks)
            {
                if (device == null || callback == null)
                {
                    return false;
                }
                callbacks[MemoryStore.DeviceKey(device)] = callback;
                return true;
            }
        }

        private bool Unregister(Dictionary<string, Action<byte, string>> callbacks, Device device)
        {
            lock (_callbacks)
            {
                return device != null && callbacks.Remove(MemoryStore.DeviceKey(device));
            }
        }
    }
}
