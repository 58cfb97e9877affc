/*
 * Keeps a device's key mappings consistent across storage, a set of default mappings and the
 * device. DataGet loads the stored and default lists, lets the mappings checker repair the stored
 * list against the defaults, and saves any repair back to storage. MappingsUpdated runs the same
 * check, but a repair is written through Set to both device and storage, and a non-empty list is
 * then sent to the device again. Each device write made through DeviceSet first registers the list
 * with the callback manager. Resolvers are chosen by Product_ID, with Id 0 as the fallback.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DeviceCallbacks;
using Common.Internal;
using Common.MappingsLib;
using Contract.Common;
using Contract.DefaultMappingsLib;
using Contract.MappingsLib;

namespace Configurator.Features {
    public class MappingsFeature : ConfiguratorFeature<Mappings, IDeviceMappingsResolver, IDataMappingsResolver> {
        /// <summary>
        /// Validates and repairs a mapping list against the defaults; the read paths below return
        /// false while it is null.
        /// </summary>
        readonly IMappingsChecker _mappingsChecker;
        readonly IMappingCallbackManager _cbManager;
        /// <summary>
        /// Source of the default mappings that each validation compares against.
        /// </summary>
        readonly IDataFeatureResolver<DefaultMappings> _defaultMappingsDataResolver;

        /// <summary>
        /// No resolvers go to the base; each of the three is picked here by Product_ID, then Id 0,
        /// and left null if neither exists.
        /// </summary>
        public MappingsFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceMappingsResolver> deviceResolvers, IEnumerable<IDataMappingsResolver> dataResolvers, IEnumerable<IDataFeatureResolver<DefaultMappings>> defaultMappingsDataResolvers, IMappingsChecker mappingsChecker, IMappingCallbackManager cbManager)
            : base(Contract.MappingsLib.Mappings._id, Contract.MappingsLib.Mappings._name, device, logger) {
            _mappingsChecker = mappingsChecker;
            _cbManager = cbManager;
            _deviceResolver = deviceResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ??
                              deviceResolvers.FirstOrDefault(resolver => resolver.Id == 0);
            _dataResolver = dataResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ??
                            dataResolvers.FirstOrDefault(resolver => resolver.Id == 0);
            _defaultMappingsDataResolver = defaultMappingsDataResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ??
                                           defaultMappingsDataResolvers.FirstOrDefault(resolver => resolver.Id == 0);
        }

        protected override Profile GetProfile(Mappings mappings) {
            return mappings.Profile;
        }

        protected override Mappings GetNewInstanceWithProfile(Profile profile) {
            return new Mappings { Profile = profile };
        }

        protected override Mappings GetNewInstanceWithDeviceAndProfile(Device device, Profile profile) {
            return new Mappings { Device = device, Profile = profile };
        }

        protected override bool DataGet(ref Mappings item) {
            // All three helpers are required; if any of them is null the read fails and logs the
            // data-resolver message, even when that resolver exists.
            if (_dataResolver != null && _defaultMappingsDataResolver != null && _mappingsChecker != null) {
                var defaultMappings = new DefaultMappings();
                defaultMappings.Device = item.Device;
                // Because of short-circuiting, the default mappings are fetched only after the
                // stored read succeeds.
                if (!_dataResolver.Get(ref item) || !_defaultMappingsDataResolver.Get(ref defaultMappings))
                {
                    _logger.Error("Failed to get using data _mappingResolver");
                    return false;
                }

                var mappings = item.MappingList;
                // False from ValidateMappings means the list was changed through the ref argument;
                // the repaired list is copied back and saved, and a save failure is only logged,
                // so the read still returns true.
                if (!_mappingsChecker.ValidateMappings(item.Device, ref mappings,
                                                       defaultMappings.MappingList)) {
                    item.MappingList = mappings;
                    if (!DataSet(item)) {
                        _logger.Error("Failed to save mappings to storage.");
                    }
                }

                return true;
            }

            _logger.Error("data _mappingResolver is null");
            return false;
        }

        /// <summary>
        /// Like DataGet, but reports whether the checker repaired the list and saves the repair
        /// through Set, which covers device and storage. It returns false both when nothing changed
        /// and when loading failed.
        /// </summary>
        bool MappingsChanged(ref Mappings item) {
            if (_dataResolver != null && _defaultMappingsDataResolver != null && _mappingsChecker != null) {
                var defaultMappings = new DefaultMappings();
                defaultMappings.Device = item.Device;
                if (!_dataResolver.Get(ref item) || !_defaultMappingsDataResolver.Get(ref defaultMappings)) {
                    _logger.Error("Failed to get using data _mappingResolver");
                    return false;
                }

                var mappings = item.MappingList;
                if (!_mappingsChecker.ValidateMappings(item.Device, ref mappings,
                                                       defaultMappings.MappingList)) {
                    item.MappingList = mappings;
                    if (!Set(item)) {
                        _logger.Error("Failed to save mappings to storage.");
                    }

                    return true;
                }

                return false;
            }

            _logger.Error("data _mappingResolver is null");
            return false;
        }

        /// <summary>
        /// The caller's mappings are overwritten by the stored ones during the check, so the ref
        /// ends up holding the stored list, repaired if needed.
        /// </summary>
        public void MappingsUpdated(Device device, ref Mappings mappings) {
            mappings.Device = device;

            // Example: a valid stored list makes MappingsChanged return false, so nothing is
            // written; a repaired, non-empty list is written once inside Set and once more below.
            if (!MappingsChanged(ref mappings) || mappings.MappingList.Count == 0) {
                return;
            }

            if (!DeviceSet(mappings)) {
                _logger.Error("Failed to update device mappings.");
            }
        }

        protected override bool DeviceSet(Mappings item) {
            if (_deviceResolver != null && _cbManager != null) {
                // Registration happens before the device write and is not undone if that write
                // fails.
                _cbManager.Register(item.MappingList);

                if (item != null && !_deviceResolver.Set(item)) {
                    _logger.Error(string.Format("Failed to set using device _mappingResolver: {0}",
                                                item));
                    return false;
                }

                return true;
            }

            _logger.Error("device _mappingResolver is null");
            return false;
        }

        public override bool Add(ref Mappings item) {
            throw new System.NotSupportedException();
        }

        public override bool Delete(Mappings item) {
            throw new System.NotSupportedException();
        }

        public override bool Get(ref Mappings item) {
            return DataGet(ref item);
        }

        /// <summary>
        /// The device write runs first; the result is true if the storage write succeeded, and
        /// otherwise equals the device result.
        /// </summary>
        public override bool Set(Mappings item) {
            bool success = DeviceSet(item);
            return DataSet(item) || success;
        }

        /// <summary>
        /// Reads defaults straight from the default-mappings resolver, with no checker pass and no
        /// logging.
        /// </summary>
        public bool Get(ref DefaultMappings item) {
            return _defaultMappingsDataResolver.Get(ref item);
        }

        protected override void SetProfile(ref Mappings item, Profile profile) {
            item.Profile = profile;
        }

        public bool DataSetExt(Mappings item) {
            return DataSet(item);
        }

        public bool DataGetExt(ref Mappings item) {
            return DataGet(ref item);
        }

        public bool DeviceSetExt(Mappings item) {
            return DeviceSet(item);
        }

        /// <summary>
        /// Forwards one mapping's actuation points for the device to the data resolver; a missing
        /// resolver or a failed call logs the device and mapping and returns false.
        /// </summary>
        public bool SetSyncActuationPoints(Contract.MappingsLib.Mapping mapping, Contract.Common.Device device) {

            if (_dataResolver != null) {

                if (!_dataResolver.SetSyncActuationPoints(mapping, device)) {

                    _logger.Error(string.Format("Failed to set using data _dataResolver: {0}{1}", device, mapping));
                    return false;
                }
                return true;
            }

            _logger.Error("data _dataResolver is null");
            return false;
        }
    }
}
