/*
 * Handles LED brightness settings: reads come from the data resolver, and writes go to both the
 * device and storage. Set tries the device write and then the storage write, and returns false if
 * either fails without stopping the other. DeviceSet is overridden to log the item on failure and
 * to treat a null item as success without touching the device. Add and Delete are not supported.
 * DataSetExt exposes the storage-only write to outside callers.
 */
using System.Collections.Generic;
using Common.Internal;
using Contract.Common;
using Contract.LedBrightnessLib;

namespace Configurator.Features {
    public class LedBrightnessFeature : ConfiguratorFeature<LedBrightness, IDeviceFeatureResolver<LedBrightness>, IDataFeatureResolver<LedBrightness>> {
        /// <summary>
        /// Constructor with both resolver kinds, for instances whose Set has to reach the device as
        /// well as storage.
        /// </summary>
        public LedBrightnessFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<LedBrightness>> deviceResolvers, IEnumerable<IDataFeatureResolver<LedBrightness>> dataResolvers)
            : base(LedBrightness._id, LedBrightness._name, device, logger, deviceResolvers, dataResolvers) {
        }

        /// <summary>
        /// Storage-only constructor, for cases where no device resolvers are supplied.
        /// </summary>
        public LedBrightnessFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDataFeatureResolver<LedBrightness>> dataResolvers)
            : base(LedBrightness._id, LedBrightness._name, device, logger, dataResolvers) {
        }

        protected override Profile GetProfile(LedBrightness ledBrightness) {
            return ledBrightness.Profile;
        }

        protected override LedBrightness GetNewInstanceWithProfile(Profile profile) {
            return new LedBrightness { Profile = profile };
        }

        protected override LedBrightness GetNewInstanceWithDeviceAndProfile(Device device, Profile profile) {
            return new LedBrightness { Device = device, Profile = profile };
        }

        protected override bool DeviceSet(LedBrightness item) {
            if (_deviceResolver != null) {
                // A null item skips the device call and counts as success; only a non-null item
                // whose write fails returns false.
                if (item != null && !_deviceResolver.Set(item)) {
                    _logger.Error(string.Format("Failed to set using device _ledBrightnessResolver: {0}",
                                                item));
                    return false;
                }

                return true;
            }

            _logger.Error("device _ledBrightnessResolver is null");
            return false;
        }

        public override bool Add(ref LedBrightness item) {
            throw new System.NotSupportedException();
        }

        public override bool Delete(LedBrightness item) {
            throw new System.NotSupportedException();
        }

        public override bool Get(ref LedBrightness item) {
            return DataGet(ref item);
        }

        /// <summary>
        /// A device failure is logged inside DeviceSet and does not prevent the storage write.
        /// </summary>
        public override bool Set(LedBrightness item)
        {
            var isSuccess = true;
            if (!DeviceSet(item)) {
                isSuccess = false;
            }

            if (!DataSet(item)) {
                isSuccess = false;
            }

            return isSuccess;
        }

        protected override void SetProfile(ref LedBrightness item, Profile profile) {
            item.Profile = profile;
        }

        /// <summary>
        /// Public entry to the protected DataSet, so callers can save brightness without writing to
        /// the device.
        /// </summary>
        public bool DataSetExt(LedBrightness item) {
            return DataSet(item);
        }
    }
}
