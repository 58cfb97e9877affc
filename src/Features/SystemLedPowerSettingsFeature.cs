using Common.Internal;
using Contract.Common;
using Contract.DeviceFeature.Identification;
using Contract.System.LightingLib;
using System.Collections.Generic;

namespace Configurator.Features
{
    /// <summary>
    /// Stores the LED power-off settings per profile and mirrors each change into the system
    /// lighting feature, which forwards them to the hardware. This feature has no device resolver
    /// of its own, so every hardware write goes through that lighting feature.
    /// </summary>
    public class SystemLedPowerSettingsFeature : ConfiguratorFeature<SystemLedPowerSettings, IDeviceFeatureResolver<SystemLedPowerSettings>, IDataFeatureResolver<SystemLedPowerSettings>>
    {
        private readonly SystemLightingFeature _systemLightingFeature;

        public SystemLedPowerSettingsFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDataFeatureResolver<SystemLedPowerSettings>> dataResolvers,
           SystemLightingFeature systemLightingFeature) : base(SystemLedPowerSettings._id, SystemLedPowerSettings._name, device, logger, dataResolvers)
        {
            // May be null. Each setter that pushes to hardware checks this, logs it and keeps only
            // the stored result.
            _systemLightingFeature = systemLightingFeature;
        }

        protected override Profile GetProfile(SystemLedPowerSettings systemLedPowerSettings)
        {
            return systemLedPowerSettings.Profile;
        }

        protected override SystemLedPowerSettings GetNewInstanceWithProfile(Profile profile)
        {
            return new SystemLedPowerSettings() { Profile = profile };
        }

        protected override SystemLedPowerSettings GetNewInstanceWithDeviceAndProfile(Device device, Profile profile)
        {
            return new SystemLedPowerSettings() { Device = device, Profile = profile };
        }

        public override bool Add(ref SystemLedPowerSettings item)
        {

            return DataAdd(ref item);
        }

        public override bool Delete(SystemLedPowerSettings item)
        {
            return DataDelete(item);
        }

        public override bool Get(ref SystemLedPowerSettings item)
        {
            return DataGet(ref item);
        }

        public override bool Set(SystemLedPowerSettings item)
        {
            // Stops here on a null item, before anything is stored or sent to the device.
            if (item == null)
            {
                _logger.Error($"SystemLedPowerSettings item is null.");
                return false;
            }
            bool retValue = false;
            // The stored result is overwritten below whenever the lighting state can be read. The
            // return value then reports only the device write, not the storage.
            retValue = DataSet(item);

            if (_systemLightingFeature != null)
            {
                SystemLighting sl = new SystemLighting();
                sl.Device = item.Device;
                // The current lighting state is read first so that the device write sends a
                // complete SystemLighting object for this device. If the read fails, nothing is
                // sent and the storage result is returned.
                if (_systemLightingFeature.Get(ref sl))
                {
                    // The power settings go to the device resolver before the lighting write, so
                    // that the write uses the new thresholds. The result of this call is ignored.
                    _systemLightingFeature.SetSystemLedPowerSettings(item);
                    retValue = _systemLightingFeature.DeviceSetExt(sl);
                }
            }
            else
            {
                _logger.Error($"_systemLightingFeature is null");
            }
            return retValue;
        }

        public bool SetTurnOffOnBatteryLevelValue(Device device, uint level)
        {
            bool retValue = false;

            SystemLedPowerSettings sl = new SystemLedPowerSettings();
            sl.Device = device;
            // The setting is changed only when a stored record exists. If the read fails, nothing
            // is stored, but the lighting update below still runs.
            if (DataGet(ref sl))
            {
                sl.TurnOffOnBatteryLevel.Percentage = level;
                retValue = DataSet(sl);
            }

            if (_systemLightingFeature != null)
            {
                SystemLighting sl2 = new SystemLighting();
                sl2.Device = device;
                if (_systemLightingFeature.Get(ref sl2))
                {
                    // The battery threshold is also kept on SystemLighting. Its Set stores that
                    // copy and writes it to the device.
                    sl2.TurnOffOnBatteryLevel.Percentage = level;
                    retValue = _systemLightingFeature.Set(sl2);
                }
            }
            else
            {
                _logger.Error($"_systemLightingFeature is null");
            }
            return retValue;
        }

        public bool SetPluggedInLedPowerSettings(Device device, PluggedInLedPowerSettings item)
        {
            bool retValue = false;

            SystemLedPowerSettings sl = new SystemLedPowerSettings();
            sl.Device = device;
            // Only the stored record changes here. Nothing is sent to the device until Set or
            // another hardware path runs.
            if (DataGet(ref sl))
            {
                sl.PluggedInLedPowerSettings = item;
                retValue = DataSet(sl);
            }
            return retValue;
        }

        public bool SetOnBatteryLedPowerSettings(Device device, OnBatteryLedPowerSettings item)
        {
            bool retValue = false;

            SystemLedPowerSettings sl = new SystemLedPowerSettings();
            sl.Device = device;
            if (DataGet(ref sl))
            {
                sl.OnBatteryLedPowerSettings = item;
                retValue = DataSet(sl);
            }
            return retValue;
        }

        public bool SetLinkStateLedPowerSettings(Device device, LinkStateLedPowerSettings item)
        {
            bool retValue = false;

            SystemLedPowerSettings sl = new SystemLedPowerSettings();
            sl.Device = device;
            if (DataGet(ref sl))
            {
                sl.LinkStateLedPowerSettings = item;
                retValue = DataSet(sl);
            }
            return retValue;
        }

        public bool SetTurnOffOnBatteryStateValue(Device device, bool state)
        {
            bool retValue = false;

            SystemLedPowerSettings sl = new SystemLedPowerSettings();
            sl.Device = device;
            if (DataGet(ref sl))
            {
                sl.TurnOffOnBatteryLevel.State = state;
                retValue = DataSet(sl);
            }

            if (_systemLightingFeature != null)
            {
                SystemLighting sl2 = new SystemLighting();
                sl2.Device = device;
                if (_systemLightingFeature.Get(ref sl2))
                {
                    sl2.TurnOffOnBatteryLevel.State = state;

                    retValue = _systemLightingFeature.Set(sl2);
                }
            }
            else
            {
                _logger.Error($"_systemLightingFeature is null");
            }
            return retValue;
        }

        protected override void SetProfile(ref SystemLedPowerSettings item, Profile profile)
        {
            item.Profile = profile;
        }

        /// <summary>
        /// Same as the two-argument overload, but the mode picks which threshold changes. Any mode
        /// not listed leaves the record untouched but still stores it.
        /// </summary>
        public bool SetTurnOffOnBatteryLevelValue(Device device, uint level, SystemLedPowerSettingsModeEnum mode)
        {
            bool retValue = false;

            SystemLedPowerSettings sl = new SystemLedPowerSettings();
            sl.Device = device;
            bool isStored = DataGet(ref sl);
            if (isStored)
            {
                switch (mode)
                {
                    case SystemLedPowerSettingsModeEnum.OnBattery: sl.TurnOffOnBatteryLevel.Percentage = level; break;
                    case SystemLedPowerSettingsModeEnum.PluggedIn: sl.TurnOffPluggedInLevel.Percentage = level; break;
                    case SystemLedPowerSettingsModeEnum.Linked: sl.TurnOffLinkStateLevel.Percentage = level; break;
                }
                retValue = DataSet(sl);
            }

            if (_systemLightingFeature != null)
            {
                SystemLighting sl2 = new SystemLighting();
                sl2.Device = device;
                // Without a stored record sl holds only the Device field, so nothing is pushed.
                if (isStored && _systemLightingFeature.Get(ref sl2))
                {
                    _systemLightingFeature.SetSystemLedPowerSettings(sl);
                    retValue = _systemLightingFeature.DeviceSetExt(sl2);
                }
            }
            else
            {
                _logger.Error($"_systemLightingFeature is null");
            }
            return retValue;
        }

        /// <summary>
        /// The mode picks which power-off switch is toggled. After that it stores and pushes the
        /// change the same way as the level overload.
        /// </summary>
        public bool SetTurnOffOnBatteryStateValue(Device device, bool state, SystemLedPowerSettingsModeEnum mode)
        {
            bool retValue = false;

            SystemLedPowerSettings sl = new SystemLedPowerSettings();
            sl.Device = device;
            bool isStored = DataGet(ref sl);
            if (isStored)
            {
                switch (mode)
                {
                    case SystemLedPowerSettingsModeEnum.OnBattery: sl.TurnOffOnBatteryLevel.State = state; break;
                    case SystemLedPowerSettingsModeEnum.PluggedIn: sl.TurnOffPluggedInLevel.State = state; break;
                    case SystemLedPowerSettingsModeEnum.Linked: sl.TurnOffLinkStateLevel.State = state; break;
                }
                retValue = DataSet(sl);
            }

            if (_systemLightingFeature != null)
            {
                SystemLighting sl2 = new SystemLighting();
                sl2.Device = device;
                if (isStored && _systemLightingFeature.Get(ref sl2))
                {
                    _systemLightingFeature.SetSystemLedPowerSettings(sl);
                    retValue = _systemLightingFeature.DeviceSetExt(sl2);
                }
            }
            else
            {
                _logger.Error($"_systemLightingFeature is null");
            }
            return retValue;
        }
    }
}
