/*
 * Exposes UI settings as a data-store-only feature. The constructor passes only data resolvers to
 * the base, and add, delete, get and set each forward directly to the matching data-store call
 * with no device access.
 */
using Common.Internal;
using Contract.Common;
using Contract.DeviceFeature.Identification;
using Contract.UISettingsLib;
using System.Collections.Generic;

namespace Configurator.Features
{
    public class UISettingsFeature : ConfiguratorFeature<UISettings, IDeviceFeatureResolver<UISettings>, IDataFeatureResolver<UISettings>>
    {

        public UISettingsFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDataFeatureResolver<UISettings>> dataResolvers) : base(UISettings._id, UISettings._name, device, logger, dataResolvers)
        {

        }

        public override bool Add(ref UISettings item)
        {
            return DataAdd(ref item);
        }

        public override bool Delete(UISettings item)
        {
            return DataDelete(item);
        }

        public override bool Get(ref UISettings item)
        {
            return DataGet(ref item);
        }

        /// <summary>
        /// Writes the store only; no device is updated.
        /// </summary>
        public override bool Set(UISettings item)
        {
            return DataSet(item);
        }
    }
}
