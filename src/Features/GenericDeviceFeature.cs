/*
 * Gives generic device-feature values a device-only path: Get and Set go to the device resolver,
 * and Add and Delete throw NotSupportedException. Each constructor picks at most one extra
 * resolver, a callback resolver or a generic callback resolver. It prefers one whose Id equals the
 * device's Product_ID and falls back to one with Id 0, so the constructor used decides which
 * callback methods can succeed. The callback methods and GetWithXmlParam forward to that resolver
 * and turn a missing resolver or failed call into a logged error and false. GetXmlAsString turns a
 * struct into XML text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Common.Internal;
using Contract.Common;
using Contract.DeviceFeatureLib;

namespace Configurator.Features {
    public class GenericDeviceFeature:ConfiguratorFeature<DeviceFeature, IDeviceFeatureResolver<DeviceFeature>, IDataFeatureResolver<DeviceFeature>> {
        /// <summary>
        /// Set only by the constructor that takes ICallbackResolver lists; null otherwise or when
        /// no resolver matches.
        /// </summary>
        readonly ICallbackResolver<DeviceFeature> _callbackResolver;
        /// <summary>
        /// Set only by the constructor that takes IGenericCallbackResolver lists; null otherwise or
        /// when no resolver matches.
        /// </summary>
        readonly IGenericCallbackResolver<DeviceFeature> _genericCallbackResolver;

        /// <summary>
        /// With no callback resolvers supplied, both callback fields stay null, so every callback
        /// method and GetWithXmlParam log an error and return false.
        /// </summary>
        public GenericDeviceFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<DeviceFeature>> deviceResolvers)
            : base(DeviceFeature._id, DeviceFeature._name, device, logger, deviceResolvers) {
        }

        public GenericDeviceFeature(IDeviceInstance device, ITextLogger logger,
                                    IEnumerable<IDeviceFeatureResolver<DeviceFeature>> deviceResolvers,
                                    IEnumerable<ICallbackResolver<DeviceFeature>> callbackResolvers)
            : base(DeviceFeature._id, DeviceFeature._name, device, logger, deviceResolvers) {
            // Example: for Product_ID 5, a resolver with Id 5 wins; if none exists, one with Id 0
            // is used; if neither exists, the field stays null.
            _callbackResolver = callbackResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ??
                                callbackResolvers.FirstOrDefault(resolver => resolver.Id == 0);
        }

        public GenericDeviceFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<DeviceFeature>> deviceResolvers, IEnumerable<IGenericCallbackResolver<DeviceFeature>> genericCallbackResolvers)
            : base(DeviceFeature._id, DeviceFeature._name, device, logger, deviceResolvers)
        {
            // Same selection as for the callback resolver: an exact Product_ID match first, then
            // Id 0, otherwise null.
            _genericCallbackResolver = genericCallbackResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ??
                                genericCallbackResolvers.FirstOrDefault(resolver => resolver.Id == 0);
        }
        private static readonly object _lock = new object();

        public override bool Add(ref DeviceFeature item) {
            throw new NotSupportedException();
        }

        public override bool Delete(DeviceFeature item) {
            throw new NotSupportedException();
        }

        public override bool Get(ref DeviceFeature item) {
            return DeviceGet(ref item);
        }

        /// <summary>
        /// Reads through the callback resolver rather than the device resolver used by Get; on
        /// success item is filled in place.
        /// </summary>
        public bool GetWithXmlParam(ref DeviceFeature item) {
            if (_callbackResolver != null) {
                if (!_callbackResolver.GetWithXmlParam(ref item)) {
                    _logger.Error("Failed to get device _callbackResolver");
                    return false;
                }
                return true;
            }

            _logger.Error("device _callbackResolver is null");
            return false;
        }

        /// <summary>
        /// Calls the device resolver directly rather than going through DeviceSet, and returns the
        /// resolver's result unchanged.
        /// </summary>
        public override bool Set(DeviceFeature item) {
            return _deviceResolver.Set(item);
        }

        /// <summary>
        /// Serializes the value with XmlSerializer into a memory stream and returns those bytes
        /// decoded as ASCII text; the constraint limits T to value types.
        /// </summary>
        public string GetXmlAsString<T>(T Data) where T : struct {
            var stream = new MemoryStream();
            var serializer = new XmlSerializer(typeof(T));
            serializer.Serialize(stream, Data);
            stream.Position = 0;
            return Encoding.ASCII.GetString(stream.ToArray());
        }

        /// <summary>
        /// Hands the callback for this device to the callback resolver; what the byte and string
        /// arguments carry is decided by that resolver.
        /// </summary>
        public bool RegisterCallback(Device device, Action<byte,string> callback) {
            if (_callbackResolver != null) {
                if (!_callbackResolver.RegisterCallback(device, callback)) {
                    _logger.Error(string.Format("Callback registration failed for {0}", device));
                    return false;
                }
                return true;
            }

            _logger.Error("_callbackResolver is null");
            return false;
        }

        /// <summary>
        /// Removes the device's callback through the same resolver used by RegisterCallback.
        /// </summary>
        public bool UnregisterCallback(Device device) {
            if (_callbackResolver != null) {
                if (!_callbackResolver.UnregisterCallback(device)) {
                    _logger.Error(string.Format("Callback unregistration failed for {0}", device));
                    return false;
                }
                return true;
            }

            _logger.Error("_callbackResolver is null");
            return false;
        }

        /// <summary>
        /// Same contract as RegisterCallback but through the generic callback resolver, so it can
        /// only succeed on an instance built with generic callback resolvers.
        /// </summary>
        public bool RegisterGenericCallback(Device device, Action<byte, string> callback)
        {
            if (_genericCallbackResolver != null)
            {
                if (!_genericCallbackResolver.RegisterGenericCallback(device, callback)) {
                    _logger.Error(string.Format("genericCallbackResolver RegisterGenericCallback failed for {0}", device));
                    return false;
                }
                return true;
            }

            _logger.Error("_genericCallbackResolver is null");
            return false;
        }

        /// <summary>
        /// Counterpart of RegisterGenericCallback; returns false when the generic resolver is
        /// missing or reports failure.
        /// </summary>
        public bool UnregisterGenericCallback(Device device)
        {
            if (_genericCallbackResolver != null)
            {
                if (!_genericCallbackResolver.UnregisterGenericCallback(device)) {
                    _logger.Error(string.Format("genericCallbackResolver UnregisterGenericCallback failed for {0}", device));
                    return false;
                }
                return true;
            }

            _logger.Error("_genericCallbackResolver is null");
            return false;
        }
    }
}
