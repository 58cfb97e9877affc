/*
 * Write-only FeatureMode feature: Set applies a mode through the device resolver chosen by the
 * device-only base constructor, and Add, Delete and Get throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Contract.Feature.Mode;
using Common.Internal;

namespace Configurator.Features
{
    public class FeatureModeFeature : ConfiguratorFeature<FeatureMode, IDeviceFeatureResolver<FeatureMode>, IDataFeatureResolver<FeatureMode>>
    {
        /// <summary>
        /// No data resolvers are supplied, so the stored-data and profile paths return false.
        /// </summary>
        public FeatureModeFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<FeatureMode>> deviceResolvers) : base(FeatureMode._id, FeatureMode._name, device, logger, deviceResolvers)
        {
        }

        /// <summary>
        /// Same logic as the base DeviceSet apart from the log text. A null item returns true
        /// without calling the resolver.
        /// </summary>
        protected override bool DeviceSet(FeatureMode item)
        {
            if (_deviceResolver == null)
            {
                _logger.Error("device _featureModeResolver is null");
                return false;
            }
            if (item != null && !_deviceResolver.Set(item))
            {
                _logger.Error(string.Format("Failed to set using device _featureModeResolver: {0}", item));
                return false;
            }
            return true;
        }

        public override bool Add(ref FeatureMode item)
        {
            throw new NotSupportedException();
        }

        public override bool Delete(FeatureMode item)
        {
            throw new NotSupportedException();
        }

        public override bool Get(ref FeatureMode item)
        {
            throw new NotSupportedException();
        }

        public override bool Set(FeatureMode item)
        {
            return DeviceSet(item);
        }
    }
}
