/*
 * Manages the system lighting record for one device: it is read from the data store and written to
 * both the store and the device, while add and delete are refused. Two extra resolvers, chosen per
 * product in the constructors, carry power state, battery percentage and LED power settings to the
 * device side. ProfileToDeviceSysLight applies a profile by first sending LED power settings and
 * the current AC or battery state, then pushing the stored lighting record. BrightnessChangeEvent
 * adjusts the brightness value that applies to the current link and power state, stores it, sends
 * it to the device and reports the new value through the callback.
 */
using Common.Internal;
using Contract.Common;
using Contract.DeviceFeature.Identification;
using Contract.System.LightingLib;
using Contract.System.Wattage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SystemFeaturesLib.Common;

namespace Configurator.Features
{
    public class SystemLightingFeature : ConfiguratorFeature<SystemLighting, IDeviceFeatureResolver<SystemLighting>, IDataFeatureResolver<SystemLighting>>
    {
        /// <summary>
        /// Both resolvers are chosen once, at construction. The first choice is the one whose Id
        /// equals the device's Product_ID, then one with Id 0 as a shared fallback, otherwise null.
        /// </summary>
        private readonly ISFPowerResolver _sfPowerResolver;
        /// <summary>
        /// Only the six-argument constructor assigns this. Objects built with the five-argument
        /// constructor keep it null, so SetSystemLedPowerSettings always returns false for them.
        /// </summary>
        private readonly ISFDeviceResolver _sfDeviceResolver;


        /// <summary>
        /// A missing power resolver is only logged. Construction still succeeds, and the power
        /// setters then return false.
        /// </summary>
        public SystemLightingFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<SystemLighting>> deviceResolvers, IEnumerable<IDataFeatureResolver<SystemLighting>> dataResolvers, IEnumerable<ISFPowerResolver> sfPowerResolvers) : base(SystemLighting._id, SystemLighting._name, device, logger, deviceResolvers, dataResolvers)
        {
            _sfPowerResolver = sfPowerResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID);
            if (_sfPowerResolver == null)
            {
                _sfPowerResolver = sfPowerResolvers.FirstOrDefault(resolver => resolver.Id == 0);
            }

            if (_sfPowerResolver == null)
            {
                logger.Error("Device system power resolver unavailable for device {0}.", device.Product_ID);
            }

        }

        /// <summary>
        /// Example: with Product_ID 5 and resolvers with Ids 0 and 5, the Id 5 resolver is taken.
        /// With Ids 0 and 7, the Id 0 resolver is taken. With only Id 7, the field stays null and
        /// an error is logged.
        /// </summary>
        public SystemLightingFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<SystemLighting>> deviceResolvers, IEnumerable<IDataFeatureResolver<SystemLighting>> dataResolvers, IEnumerable<ISFPowerResolver> sfPowerResolvers, IEnumerable<ISFDeviceResolver> sfDeviceResolvers) : base(SystemLighting._id, SystemLighting._name, device, logger, deviceResolvers, dataResolvers)
        {
            _sfPowerResolver = sfPowerResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID);
            if (_sfPowerResolver == null)
            {
                _sfPowerResolver = sfPowerResolvers.FirstOrDefault(resolver => resolver.Id == 0);
            }

            _sfDeviceResolver = sfDeviceResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID);
            if (_sfDeviceResolver == null)
            {
                _sfDeviceResolver = sfDeviceResolvers.FirstOrDefault(resolver => resolver.Id == 0);
            }

            if (_sfPowerResolver == null)
            {
                logger.Error("Device system power resolver unavailable for device {0}.", device.Product_ID);
            }

            if (_sfDeviceResolver == null)
            {
                logger.Error("Device device resolver unavailable for device {0}.", device.Product_ID);
            }
        }

        protected override Profile GetProfile(SystemLighting systemLighting)
        {
            return systemLighting.Profile;
        }

        protected override SystemLighting GetNewInstanceWithProfile(Profile profile)
        {
            return new SystemLighting() { Profile = profile };
        }

        protected override SystemLighting GetNewInstanceWithDeviceAndProfile(Device device, Profile profile)
        {
            return new SystemLighting() { Device = device, Profile = profile };
        }

        /// <summary>
        /// Needs both the base device resolver and the power resolver. If either is missing, or the
        /// power resolver reports failure, false is returned after logging;
        /// SetBatteryPercentageValue follows the same rules.
        /// </summary>
        public bool SetPowerStatusChanged(PowerStatusEnum powerStatus)
        {
            if (_deviceResolver != null && _sfPowerResolver != null)
            {
                if (!_sfPowerResolver.SetPowerStatusChanged(powerStatus))
                {
                    _logger.Error($"Failed to set power status to _systemLightingResolver");
                    return false;
                }
                return true;
            }
            _logger.Error("_systemLightingResolver is null");
            return false;

        }
        public bool SetBatteryPercentageValue(uint percentage)
        {
            if (_deviceResolver != null && _sfPowerResolver != null)
            {
                if (!_sfPowerResolver.SetBatteryPercentageValue(percentage))
                {
                    _logger.Error($"Failed to set battery percentage to _systemLightingResolver");
                    return false;
                }
                return true;
            }
            _logger.Error("_systemLightingResolver is null");
            return false;
        }

        /// <summary>
        /// Checks only the power resolver, not the device resolver. On success the ref argument is
        /// overwritten and true is returned; otherwise percentage is left as passed in.
        /// </summary>
        public bool GetBatteryPercentageValue(ref uint percentage)
        {
            if (_sfPowerResolver != null)
            {
                percentage = _sfPowerResolver.GetBatteryPercentageValue();
                return true;
            }
            _logger.Error($"_sfPowerResolver is null");
            return false;
            
        }

        /// <summary>
        /// Sends the whole LED power settings object to the device resolver. It neither stores the
        /// settings nor touches any SystemLighting record.
        /// </summary>
        public bool SetSystemLedPowerSettings(SystemLedPowerSettings sysLed)
        {
            if(_deviceResolver != null && _sfDeviceResolver != null)
            {
                if(!_sfDeviceResolver.SetSystemLedPowerSettings(sysLed))
                {
                    _logger.Error($"Failed to Set SystemLedPowerSettings to _systemLightingResolver");
                    return false;
                }
                return true;
            }
            _logger.Error("_systemLightingResolver or _sfDeviceResolver is null");
            return false;
        }

        /// <summary>
        /// A null item counts as success without calling the resolver, as long as the resolver
        /// exists. False comes only from a missing resolver or a failed resolver Set.
        /// </summary>
        protected override bool DeviceSet(SystemLighting item)
        {
            if (_deviceResolver != null)
            {

                if (item != null && !_deviceResolver.Set(item))
                {
                    _logger.Error($"Failed to set using device _SystemLightingResolver: {item}");
                    return false;
                }
                return true;
            }
            _logger.Error("device _SystemLightingResolver is null");
            return false;
        }

        /// <summary>
        /// Lighting records can't be added or deleted through this feature; both calls throw
        /// NotSupportedException.
        /// </summary>
        public override bool Add(ref SystemLighting item)
        {
            throw new NotSupportedException();
        }

        public override bool Delete(SystemLighting item)
        {
            throw new NotSupportedException();
        }

        public override bool Get(ref SystemLighting item)
        {
            return DataGet(ref item);
        }

        /// <summary>
        /// Runs both writes even when the first one fails, so the store and the device are each
        /// attempted. Returns true only when both succeed.
        /// </summary>
        public override bool Set(SystemLighting item)
        {
            bool retValue = true;
            if (!DataSet(item))
            {
                retValue = false;
            }

            if (!DeviceSet(item))
            {
                retValue = false;
            }


            return retValue;
        }

        /// <summary>
        /// DeviceSetExt and DataSetExt expose the protected single-target writes, letting other
        /// features push to the device or the store without doing both.
        /// </summary>
        public bool DeviceSetExt(SystemLighting item)
        {
            return DeviceSet(item);
        }

        public bool DataSetExt(SystemLighting item)
        {
            return DataSet(item);
        }

        /// <summary>
        /// The tuple reports false only when sending the power state fails. A failed LED settings
        /// send, or a failed fetch-and-push of the lighting record, is logged but still yields
        /// true. The second item is AC unless Windows reports the power line offline, so an Unknown
        /// line status maps to AC.
        /// </summary>
        public Tuple<bool, PowerStatusEnum> ProfileToDeviceSysLight(Device device, Profile profile, SystemLedPowerSettings sysLed)
        {
            // INVALID is a sentinel for "not determined". The branch below always replaces it.
            PowerStatusEnum powerStatus = PowerStatusEnum.INVALID;
            SystemLighting activeSystemLighting = new SystemLighting() { Device = device, Profile = profile };
            if (sysLed != null && !SetSystemLedPowerSettings(sysLed))
            {
                _logger.Error($"SetActiveProfileToDevice: Failed to set system led power settings to device resolver.");
            }
            if (SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline)
                powerStatus = PowerStatusEnum.Battery;
            else
                powerStatus = PowerStatusEnum.AC;

            if (powerStatus != PowerStatusEnum.INVALID && !SetPowerStatusChanged(powerStatus))
            {
                _logger.Error($"SetActiveProfileToDevice: Failed to set Power Status mode to device resolver.");
                return new Tuple<bool, PowerStatusEnum>(false, powerStatus);
            }

            // Get fills in the profile's stored lighting for device. DeviceSetExt is skipped when
            // Get fails, because the condition short-circuits.
            if (!Get(ref activeSystemLighting) || !DeviceSetExt(activeSystemLighting))
            {
                _logger.Error($"Failed to Get active system lighting.");
            }

            return new Tuple<bool, PowerStatusEnum>(true, powerStatus);
        }

        /// <summary>
        /// Linked lighting uses the single Brightness field; otherwise the field for the current
        /// power line status is used. The result is clamped to 0..100, and reaching 0 or below also
        /// switches that light off. Example: brightness 95 with delta 10 gives 105, stored as 100
        /// and on; brightness 5 with delta -10 gives -5, stored as 0 and off.
        /// </summary>
        public void BrightnessChangeEvent(long handle, int delta, Contract.Common.Device device, Common.DeviceCallbacks.IBrightnessCallback callBack)
        {
            var  activeSystemLighting = new SystemLighting() { Device = device };
            if (!Get(ref activeSystemLighting))
            {
                _logger.Error($"_brightnessCallback_BrightnessChangeEvent: Failed to get active system lighting.");
                return;
            }
            int brightnessValue = 0;
            bool isOn = true;

            if (activeSystemLighting.IsLinked)
            {
                brightnessValue = (int)activeSystemLighting.Brightness + delta;
                if (brightnessValue > 100)
                {
                    brightnessValue = 100;
                }
                else if (brightnessValue <=0)
                {
                    brightnessValue = 0;
                    isOn = false;
                }
                activeSystemLighting.IsOn = isOn;
                activeSystemLighting.Brightness = (uint)brightnessValue;
            }
            else
            {
                // Only Offline and Online are handled. For any other status nothing is changed and
                // brightnessValue stays 0, so 0 is reported to the callback, though the unchanged
                // record is still stored and sent.
                switch (SystemInformation.PowerStatus.PowerLineStatus)
                {
                    case System.Windows.Forms.PowerLineStatus.Offline:
                        brightnessValue = (int)activeSystemLighting.OnBatteryBrightness.Brightness + delta;
                        if (brightnessValue > 100)
                        {
                            brightnessValue = 100;
                        }
                        else if (brightnessValue <= 0)
                        {
                            brightnessValue = 0;
                            isOn = false;
                        }
                        activeSystemLighting.OnBatteryBrightness.IsOn = isOn;
                        activeSystemLighting.OnBatteryBrightness.Brightness = (uint)brightnessValue;
                        break;
                    case System.Windows.Forms.PowerLineStatus.Online:
                        brightnessValue = (int)activeSystemLighting.PluggedInBrightness.Brightness + delta;
                        if (brightnessValue > 100)
                        {
                            brightnessValue = 100;
                        }
                        else if (brightnessValue <= 0)
                        {
                            brightnessValue = 0;
                            isOn = false;
                        }
                        activeSystemLighting.PluggedInBrightness.IsOn = isOn;
                        activeSystemLighting.PluggedInBrightness.Brightness = (uint)brightnessValue;
                        break;
                }
            }
            // A failed store write is logged, but the device write and the callback still happen;
            // the DeviceSet result is not checked.
            if (!DataSet(activeSystemLighting))
            {
                _logger.Error($"_brightnessCallback_BrightnessChangeEvent: Failed to set active system lighting.");
            }
            DeviceSet(activeSystemLighting);

            callBack.BrightnessChangeSR(handle, (uint)brightnessValue);
        }

        protected override void SetProfile(ref SystemLighting item, Profile profile)
        {
            item.Profile = profile;
        }
    }
}
