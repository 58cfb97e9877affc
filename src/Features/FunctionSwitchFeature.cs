/*
 * Function-key lock feature. Its state is stored per profile through a data resolver and applied
 * to hardware through an IDeviceMappingsFunctionLock instead of a device resolver. Get, Add and
 * Delete touch stored data only, while Set writes the device and then the stored data. The profile
 * hooks are overridden so that rename, add, duplicate, import and push-to-device from the base
 * class can work.
 */
using System.Linq;
using Contract.System.FunctionSwitchLib;
using Common.Internal;
using Contract.Common;
using Common.MappingsLib;

namespace Configurator.Features
{
    public class FunctionSwitchFeature : ConfiguratorFeature<FunctionSwitch, IDeviceFeatureResolver<FunctionSwitch>, IDataFeatureResolver<FunctionSwitch>>
    {
        /// <summary>
        /// Chosen by product id, then by Id 0, with no Base_Product_ID fallback. If neither exists
        /// the constructor only logs, and every DeviceSet afterwards returns false.
        /// </summary>
        private readonly IDeviceMappingsFunctionLock _mappingFunctionLockResolver;

        public FunctionSwitchFeature(IDeviceInstance device, ITextLogger logger, System.Collections.Generic.IEnumerable<IDataFeatureResolver<FunctionSwitch>> dataResolvers, System.Collections.Generic.IEnumerable<IDeviceMappingsFunctionLock> mappingFunctionLockResolvers) : base(FunctionSwitch._id, FunctionSwitch._name, device, logger, dataResolvers)
        {
            _mappingFunctionLockResolver = mappingFunctionLockResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ?? mappingFunctionLockResolvers.FirstOrDefault(resolver => resolver.Id == 0);

            if (_mappingFunctionLockResolver == null)
            {
                logger.Error("Device function lock resolver unavailable for device {0}.", device.Product_ID);
            }
        }

        protected override Contract.Common.Profile GetProfile(FunctionSwitch functionSwitch)
        {
            return functionSwitch.Profile;
        }

        protected override FunctionSwitch GetNewInstanceWithProfile(Contract.Common.Profile profile)
        {
            return new FunctionSwitch() { Profile = profile };
        }

        /// <summary>
        /// Used by ProfileToDevice; setting Device here tells DeviceSet which device to lock or
        /// unlock.
        /// </summary>
        protected override FunctionSwitch GetNewInstanceWithDeviceAndProfile(Contract.Common.Device device, Contract.Common.Profile profile)
        {
            return new FunctionSwitch() { Device = device, Profile = profile };
        }

        /// <summary>
        /// Only item.Device and item.FNKeyState reach the hardware.
        /// </summary>
        protected override bool DeviceSet(FunctionSwitch item)
        {
            if (_mappingFunctionLockResolver == null)
            {
                _logger.Error("device _mappingFunctionLockResolver is null");
                return false;
            }

            if (item != null && !_mappingFunctionLockResolver.SetFunctionLock(item.Device, item.FNKeyState))
            {
                _logger.Error(string.Format("Failed to set using device _mappingFunctionLockResolver: {0}", item));
                return false;
            }

            return true;
        }

        public override bool Add(ref FunctionSwitch item)
        {
            return DataAdd(ref item);
        }

        public override bool Delete(FunctionSwitch item)
        {
            return DataDelete(item);
        }

        public override bool Get(ref FunctionSwitch item)
        {
            return DataGet(ref item);
        }

        /// <summary>
        /// Both steps always run, so stored data is updated even when the device write fails. The
        /// result is false if either step failed.
        /// </summary>
        public override bool Set(FunctionSwitch item)
        {
            bool retval = true;

            if (!DeviceSet(item))
            {
                retval = false;
            }

            if (!DataSet(item))
            {
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// Lets ProfileDuplicate move the loaded switch into the target profile before it is saved.
        /// </summary>
        protected override void SetProfile(ref FunctionSwitch item, Contract.Common.Profile profile)
        {
            item.Profile = profile;
        }
    }
}
