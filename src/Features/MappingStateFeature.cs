/*
 * Pushes a mapping state to the device through a mappings resolver chosen for the device's
 * product, with no storage side. Set is the only supported operation. The constructor picks the
 * resolver itself instead of handing resolver lists to the base, and DeviceSet is overridden to
 * use that resolver.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Internal;
using Common.MappingsLib;
using Contract.Common;
using Contract.MappingStateLib;

namespace Configurator.Features {
    public class MappingStateFeature : ConfiguratorFeature<MappingState, IDeviceFeatureResolver<MappingState>, IDataFeatureResolver<MappingState>> {
        readonly IDeviceMappingsResolver _mappingResolver;
        /// <summary>
        /// Picks the resolver whose Id equals Product_ID, then one with Id 0, otherwise null; for
        /// example, Product_ID 7 with resolvers 0 and 7 picks 7.
        /// </summary>
        public MappingStateFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceMappingsResolver> deviceResolvers)
            : base(MappingState._id, MappingState._name, device, logger) {
            _mappingResolver = deviceResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ??
                deviceResolvers.FirstOrDefault(resolver => resolver.Id == 0);
        }

        protected override bool DeviceSet(MappingState item) {
            if (_mappingResolver != null) {
                // A null item skips the call and counts as success; a failed write is logged with
                // the item.
                if (item != null && !_mappingResolver.Set(item)) {
                    _logger.Error(string.Format("Failed to set using device _mappingResolver: {0}", item));
                    return false;
                }
                return true;
            }

            _logger.Error("device _mappingResolver is null");
            return false;
        }

        public override bool Add(ref MappingState item) {
            throw new System.NotSupportedException();
        }

        public override bool Delete(MappingState item) {
            throw new System.NotSupportedException();
        }

        public override bool Get(ref MappingState item) {
            throw new System.NotSupportedException();
        }

        public override bool Set(MappingState item) {
            return DeviceSet(item);
        }
    }
}
