/*
 * Reads and writes a device's VGA information value through the base class's managed wrapper
 * rather than through resolvers, since the constructor passes none. Get first reads a supported
 * flag and only then the VGA value. When the device is unsupported, a -1 marker is stored in the
 * item, and Set skips writing that marker. Init and Deinit hand the device to the base wrapper
 * setup and teardown, and Get and Set return false whenever the wrapper is null.
 */
using Contract.System.VGALib;
using Common.Internal;
using Contract.Common;
using Contract.DeviceFeature.Identification;
using System;

namespace Configurator.Features
{
    public class VGAFeature : ConfiguratorFeature<VGA, IDeviceFeatureResolver<VGA>, IDataFeatureResolver<VGA>>
    {
        public VGAFeature(IDeviceInstance device, ITextLogger logger) : base(VGA._id, VGA._name, device, logger)
        {
        }

        /// <summary>
        /// Add and Delete throw NotSupportedException; only Get and Set are available.
        /// </summary>
        public override bool Add(ref VGA item)
        {
            throw new NotSupportedException();
        }

        public override bool Delete(VGA item)
        {
            throw new NotSupportedException();
        }

        public override bool Get(ref VGA item)
        {
            return DeviceGet(ref item);
        }

        public override bool Set(VGA item)
        {
            return DeviceSet(item);

        }

        protected override bool DeviceGet(ref VGA item)
        {
            if (_rzCtlMW == null)
            {
                _logger.Error($"Device Managed wrapper is null.");
                return false;
            }
            bool supported = false;

            //1 if not supported, 0 if supported
            object supportedObj = new RzCtlMW.mcMode();
            if (!_rzCtlMW.GetParamValue("DeviceConfig_SupportedFlag", ref supportedObj))
            {
                _logger.Error($"Failed to get using device DeviceConfig_SupportedFlag");
                return false;
            }
            else
            {
                // Only bit 0 decides support: mode 2 counts as supported, mode 3 does not.
                supported = (((RzCtlMW.mcMode)supportedObj).mode & 1) == 0;
                _logger.Info($"data = {((RzCtlMW.mcMode)supportedObj).mode }  supported = {(supported ? 1 : 0)}");
            }

            if (supported)
            {
                object data = new RzCtlMW.mcMode();
                if (!_rzCtlMW.GetParamValue("DeviceConfig_VGAInformation", ref data))
                {
                    _logger.Error($"Failed to get using device DeviceConfig_VGAInformation: {item.Information.ToString()}");
                    return false;
                }
                else
                {
                    // The mode byte becomes the enum value as-is, so item.Information holds
                    // whatever number the device returns.
                    item.Information = (VGAInformation)((RzCtlMW.mcMode)data).mode;
                }
            }
            else
            {
                // -1 marks the device as unsupported and is the value DeviceSet treats as nothing
                // to write; the method still returns true.
                item.Information = ((VGAInformation)(-1));
            }
            return true;
        }

        protected override bool DeviceSet(VGA item)
        {
            if (_rzCtlMW == null)
            {
                _logger.Error($"Device Managed wrapper is null: {item}");
                return false;
            }
            // Skipping the -1 marker still returns true, so Set succeeds without writing when the
            // device reported no support.
            if (item.Information != (VGAInformation)(-1))
            {
                // The enum is narrowed to a byte for the wrapper's mode field.
                object vgaObj = new RzCtlMW.mcMode
                {
                    mode = (byte)item.Information
                };
                if (!_rzCtlMW.SetParamValue("DeviceConfig_VGAInformation", ref vgaObj))
                {
                    _logger.Error($"Failed to set using device DeviceConfig_VGAInformation: CPU: {item.Information.ToString()}");
                    return false;
                }
            }
            else
            {
                _logger.Debug($"Skip setting DeviceConfig_VGAInformation because value is invalid");
            }
            return true;
        }

        public bool Init(Device device)
        {
            return InitMwWrapper(device);
        }

        public void Deinit(Device device)
        {
            DeinitMwWrapper(device);
        }
    }
}
