/*
 * Sends the LED power state to the device and nothing else. Set is the only supported operation;
 * Add, Delete and Get throw NotSupportedException. Only device resolvers reach the base
 * constructor, and no method here reads or writes storage.
 */
using System.Collections.Generic;
using Common.Internal;
using Contract.Common;
using Contract.LedPowerStateLib;

namespace Configurator.Features {
    public class LedPowerStateFeature : ConfiguratorFeature<LedPowerState, IDeviceFeatureResolver<LedPowerState>, IDataFeatureResolver<LedPowerState>> {
        public LedPowerStateFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<LedPowerState>> deviceResolvers)
            : base(LedPowerState._id, LedPowerState._name, device, logger, deviceResolvers) {
        }

        /// <summary>
        /// A null item returns true without a device call; a missing resolver logs an error and
        /// returns false.
        /// </summary>
        protected override bool DeviceSet(LedPowerState item) {
            if (_deviceResolver != null) {
                if (item != null && !_deviceResolver.Set(item)) {
                    _logger.Error(string.Format("Failed to set using device _ledPowerStateResolver: {0}",
                                                item));
                    return false;
                }

                return true;
            }

            _logger.Error("device _ledPowerStateResolver is null");
            return false;
        }

        public override bool Add(ref LedPowerState item) {
            throw new System.NotSupportedException();
        }

        public override bool Delete(LedPowerState item) {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// There is no read path, so callers cannot query the current power state through this
        /// class.
        /// </summary>
        public override bool Get(ref LedPowerState item) {
            throw new System.NotSupportedException();
        }

        public override bool Set(LedPowerState item) {
            return DeviceSet(item);
        }
    }
}
