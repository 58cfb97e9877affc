/*
 * Manages LED power settings purely as stored data: Get and Set go to the data resolver, and no
 * method here writes to the device. Only data resolvers reach the base constructor, and Add and
 * Delete throw NotSupportedException. The profile hooks let the base class create and re-target
 * instances for a profile, copying just Device and Profile.
 */
using System.Collections.Generic;
using Common.Internal;
using Contract.Common;
using Contract.LedPowerSettingsLib;

namespace Configurator.Features {
    public class LedPowerSettingsFeature : ConfiguratorFeature<LedPowerSettings, IDeviceFeatureResolver<LedPowerSettings>, IDataFeatureResolver<LedPowerSettings>> {
        /// <summary>
        /// Only data resolvers are supplied, which matches the storage-only Get and Set below.
        /// </summary>
        public LedPowerSettingsFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDataFeatureResolver<LedPowerSettings>> dataResolvers)
            : base(LedPowerSettings._id, LedPowerSettings._name, device, logger, dataResolvers) {
        }

        protected override Profile GetProfile(LedPowerSettings ledPowerSettings) {
            return ledPowerSettings.Profile;
        }

        protected override LedPowerSettings GetNewInstanceWithProfile(Profile profile) {
            return new LedPowerSettings { Profile = profile };
        }

        protected override LedPowerSettings GetNewInstanceWithDeviceAndProfile(Device device, Profile profile) {
            return new LedPowerSettings { Device = device, Profile = profile };
        }

        public override bool Add(ref LedPowerSettings item) {
            throw new System.NotSupportedException();
        }

        public override bool Delete(LedPowerSettings item) {
            throw new System.NotSupportedException();
        }

        public override bool Get(ref LedPowerSettings item) {
            return DataGet(ref item);
        }

        /// <summary>
        /// Unlike the brightness and gaming-mode features, no device write happens here; the
        /// storage result is the whole result.
        /// </summary>
        public override bool Set(LedPowerSettings item) {
            return DataSet(item) ;
        }

        protected override void SetProfile(ref LedPowerSettings item, Profile profile) {
            item.Profile = profile;
        }
    }
}
