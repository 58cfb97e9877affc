/*
 * Exposes one device's gaming-mode setting through the shared feature base class. It uses a device
 * resolver for writes to hardware and a data resolver for stored values. Add, Delete and Get work
 * on storage only. Set writes to the device and then to storage, and reports false if either step
 * failed. GameStartedStopped reads the stored mode and, only when it is Disabled, pushes a Game or
 * Fps state to the device without saving it.
 */
using System.Collections.Generic;
using Common.Internal;
using Contract.Common;
using Contract.GamingModeLib;

namespace Configurator.Features {
    public class GamingModeFeature:ConfiguratorFeature<GamingMode,IDeviceFeatureResolver<GamingMode>,IDataFeatureResolver<GamingMode>> {
        /// <summary>
        /// Passes the GamingMode id and name and both resolver lists to the base constructor; the
        /// methods below reach the chosen resolvers through _deviceResolver and _dataResolver.
        /// </summary>
        public GamingModeFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<GamingMode>> deviceResolvers, IEnumerable<IDataFeatureResolver<GamingMode>> dataResolvers)
            : base(GamingMode._id, GamingMode._name, device, logger, deviceResolvers, dataResolvers) {
        }

        protected override Profile GetProfile(GamingMode gamingMode) {
            return gamingMode.Profile;
        }

        protected override GamingMode GetNewInstanceWithProfile(Profile profile) {
            return new GamingMode { Profile = profile };
        }

        protected override GamingMode GetNewInstanceWithDeviceAndProfile(Device device, Profile profile) {
            return new GamingMode { Device = device, Profile = profile };
        }

        /// <summary>
        /// Reads the stored gaming mode into item through the data resolver; a missing resolver and
        /// a failed read both log an error and return false, so true means item was filled.
        /// </summary>
        protected override bool DataGet(ref GamingMode item) {
            if (_dataResolver != null) {
                if (!_dataResolver.Get(ref item)) {
                    _logger.Error("Failed to get using data _gamingModeResolver");
                    return false;
                }
                return true;
            }

            _logger.Error("data _gamingModeResolver is null");
            return false;
        }

        public override bool Add(ref GamingMode item) {
            return DataAdd(ref item);
        }

        public override bool Delete(GamingMode item) {
            return DataDelete(item);
        }

        public override bool Get(ref GamingMode item) {
            return DataGet(ref item);
        }

        /// <summary>
        /// Both steps run in every case, so a device failure does not skip the storage write; the
        /// result is false if either one failed.
        /// </summary>
        public override bool Set(GamingMode item) {
            var isSuccess = true;
            if (!DeviceSet(item)) {
                isSuccess = false;
            }

            if (!DataSet(item)) {
                isSuccess = false;
            }

            return isSuccess;
        }

        public void GameStartedStopped(Device device, bool isStarted) {
            // Only Device is filled in, so the data resolver is asked for this device's stored
            // mode with Profile left at its default.
            var gamingMode = new GamingMode { Device = device };
            if (DataGet(ref gamingMode)) {
                // Any state other than Disabled is left untouched; for Disabled, isStarted true
                // gives Game and false gives Fps.
                if (gamingMode.State == GamingModeState.Disabled) {
                    gamingMode.State = isStarted ? GamingModeState.Game : GamingModeState.Fps;
                    // Writes to the device only, so storage still holds Disabled after this call.
                    if (!DeviceSet(gamingMode)) {
                        _logger.Error("Failed to set active gaming mode setting");
                    }
                }
            }
            else
                _logger.Error("Failed to get active gaming mode setting");
        }

        /// <summary>
        /// Public entry to the protected DeviceSet, for callers that want a device write without
        /// the storage write done by Set.
        /// </summary>
        public bool DeviceSetExt(GamingMode item) {
            return DeviceSet(item);
        }

        protected override void SetProfile(ref GamingMode item, Profile profile) {
            item.Profile = profile;
        }
    }
}
