/*
 * Keeps per-device LED power settings in the data store and mirrors some changes into a
 * SystemLightingFeature so they reach the hardware. Every setter follows one pattern: it builds a
 * SystemLedPowerSettings holding only the Device, lets DataGet fill it from the stored record,
 * changes one field and writes it back with DataSet. Setters that touch turn-off thresholds then
 * also update lighting in one of two ways. Some copy the value into the fetched SystemLighting and
 * call its Set. Others hand the whole settings object to the lighting feature and push the fetched
 * lighting record with DeviceSetExt.
 */
using Common.Internal;
using Contract.Common;
using Contract.DeviceFeature.Identification;
using Contract.System.LightingLib;
using System.Collections.Generic;

namespace Configurator.Features
{
    public class SystemLedPowerSettingsFeature : ConfiguratorFeature<SystemLedPowerSettings, IDeviceFeatureResolver<SystemLedPowerSettings>, IDataFeatureResolver<SystemLedPowerSettings>>
    {
        /// <summary>
        /// Receives the lighting updates. When it is null, every mirroring step is skipped with an
        /// error logged, and only the stored settings change.
        /// </summary>
        private readonly SystemLightingFeature _systemLightingFeature;

        /// <summary>
        /// Passes only data resolvers to the base, so this feature reads and writes the data store
        /// and reaches the device only through the injected lighting feature.
        /// </summary>
        public SystemLedPowerSettingsFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<IDataFeatureResolver<SystemLedPowerSettings>> dataResolvers,
           SystemLightingFeature systemLightingFeature) : base(SystemLedPowerSettings._id, SystemLedPowerSettings._name, device, logger, dataResolvers)
        {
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

        /// <summary>
        /// Add, Delete and Get touch the data store only; nothing is sent to the lighting feature.
        /// </summary>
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

        /// <summary>
        /// Stores item, then, when a lighting record exists for item.Device, hands item to the
        /// lighting feature and pushes that record to the device. The result of
        /// SetSystemLedPowerSettings is not used. Once the lighting record is found, the
        /// DeviceSetExt result replaces the DataSet result, so the return value then reports the
        /// device push alone.
        /// </summary>
        public override bool Set(SystemLedPowerSettings item)
        {
            if (item == null)
            {
                _logger.Error($"SystemLedPowerSettings item is null.");
                return false;
            }
            bool retValue = DataSet(item);

            if (_systemLightingFeature != null)
            {
                // A fresh SystemLighting with only Device set acts as the lookup key; Get fills in
                // the rest from the store.
                SystemLighting lighting = new SystemLighting();
                lighting.Device = item.Device;
                if (_systemLightingFeature.Get(ref lighting))
                {
                    _systemLightingFeature.SetSystemLedPowerSettings(item);
                    retValue = _systemLightingFeature.DeviceSetExt(lighting);
                }
            }
            else
            {
                _logger.Error($"_systemLightingFeature is null");
            }
            return retValue;
        }

        /// <summary>
        /// Sets the on-battery turn-off percentage in both the stored LED settings and the stored
        /// lighting record, using lighting's Set, which both stores and pushes to the device. The
        /// lighting part runs even when no LED settings record was found. If lighting Get succeeds,
        /// its Set result is returned; otherwise the LED DataSet result is returned, or false when
        /// neither record exists.
        /// </summary>
        public bool SetTurnOffOnBatteryLevelValue(Device device, uint level)
        {
            bool retValue = false;

            SystemLedPowerSettings settings = new SystemLedPowerSettings();
            settings.Device = device;
            if (DataGet(ref settings))
            {
                settings.TurnOffOnBatteryLevel.Percentage = level;
                retValue = DataSet(settings);
            }

            if (_systemLightingFeature != null)
            {
                SystemLighting lighting = new SystemLighting();
                lighting.Device = device;
                if (_systemLightingFeature.Get(ref lighting))
                {
                    lighting.TurnOffOnBatteryLevel.Percentage = level;
                    retValue = _systemLightingFeature.Set(lighting);
                }
            }
            else
            {
                _logger.Error($"_systemLightingFeature is null");
            }
            return retValue;
        }

        /// <summary>
        /// Replaces the plugged-in group in the stored record only; no lighting or device update
        /// follows. Returns false without creating anything when DataGet finds no record for
        /// device, since DataAdd is never called. The OnBattery and LinkState setters below work
        /// the same way.
        /// </summary>
        public bool SetPluggedInLedPowerSettings(Device device, PluggedInLedPowerSettings item)
        {
            bool retValue = false;

            SystemLedPowerSettings settings = new SystemLedPowerSettings();
            settings.Device = device;
            if (DataGet(ref settings))
            {
                settings.PluggedInLedPowerSettings = item;
                retValue = DataSet(settings);
            }
            return retValue;
        }

        public bool SetOnBatteryLedPowerSettings(Device device, OnBatteryLedPowerSettings item)
        {
            bool retValue = false;

            SystemLedPowerSettings settings = new SystemLedPowerSettings();
            settings.Device = device;
            if (DataGet(ref settings))
            {
                settings.OnBatteryLedPowerSettings = item;
                retValue = DataSet(settings);
            }
            return retValue;
        }

        public bool SetLinkStateLedPowerSettings(Device device, LinkStateLedPowerSettings item)
        {
            bool retValue = false;

            SystemLedPowerSettings settings = new SystemLedPowerSettings();
            settings.Device = device;
            if (DataGet(ref settings))
            {
                settings.LinkStateLedPowerSettings = item;
                retValue = DataSet(settings);
            }
            return retValue;
        }

        /// <summary>
        /// Same flow as the level setter above, but writes the on/off flag of the on-battery
        /// threshold. Lighting is still updated when the stored LED record is missing.
        /// </summary>
        public bool SetTurnOffOnBatteryStateValue(Device device, bool state)
        {
            bool retValue = false;

            SystemLedPowerSettings settings = new SystemLedPowerSettings();
            settings.Device = device;
            if (DataGet(ref settings))
            {
                settings.TurnOffOnBatteryLevel.State = state;
                retValue = DataSet(settings);
            }

            if (_systemLightingFeature != null)
            {
                SystemLighting lighting = new SystemLighting();
                lighting.Device = device;
                if (_systemLightingFeature.Get(ref lighting))
                {
                    lighting.TurnOffOnBatteryLevel.State = state;

                    retValue = _systemLightingFeature.Set(lighting);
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
        /// Mode picks which threshold gets the percentage: OnBattery, PluggedIn or Linked. Unlike
        /// the two-argument overload, this one does not edit the lighting record. The updated LED
        /// settings go to the lighting feature's device resolver, and the fetched lighting record
        /// is then pushed as stored.
        /// </summary>
        public bool SetTurnOffOnBatteryLevelValue(Device device, uint level, SystemLedPowerSettingsModeEnum mode)
        {
            bool retValue = false;

            SystemLedPowerSettings settings = new SystemLedPowerSettings();
            settings.Device = device;
            bool isStored = DataGet(ref settings);
            if (isStored)
            {
                // There is no default case: any other mode value changes nothing, yet the record
                // is still written back and the lighting push still runs.
                switch (mode)
                {
                    case SystemLedPowerSettingsModeEnum.OnBattery: settings.TurnOffOnBatteryLevel.Percentage = level; break;
                    case SystemLedPowerSettingsModeEnum.PluggedIn: settings.TurnOffPluggedInLevel.Percentage = level; break;
                    case SystemLedPowerSettingsModeEnum.Linked: settings.TurnOffLinkStateLevel.Percentage = level; break;
                }
                retValue = DataSet(settings);
            }

            if (_systemLightingFeature != null)
            {
                SystemLighting lighting = new SystemLighting();
                lighting.Device = device;
                // Without a stored record settings holds only the Device field, so nothing is pushed.
                if (isStored && _systemLightingFeature.Get(ref lighting))
                {
                    _systemLightingFeature.SetSystemLedPowerSettings(settings);
                    retValue = _systemLightingFeature.DeviceSetExt(lighting);
                }
            }
            else
            {
                _logger.Error($"_systemLightingFeature is null");
            }
            return retValue;
        }

        /// <summary>
        /// Mirrors the mode-aware level setter above, writing the on/off flag of the chosen
        /// threshold instead of its percentage. A missing stored record means neither the store nor
        /// the device is touched, and false is returned.
        /// </summary>
        public bool SetTurnOffOnBatteryStateValue(Device device, bool state, SystemLedPowerSettingsModeEnum mode)
        {
            bool retValue = false;

            SystemLedPowerSettings settings = new SystemLedPowerSettings();
            settings.Device = device;
            bool isStored = DataGet(ref settings);
            if (isStored)
            {
                switch (mode)
                {
                    case SystemLedPowerSettingsModeEnum.OnBattery: settings.TurnOffOnBatteryLevel.State = state; break;
                    case SystemLedPowerSettingsModeEnum.PluggedIn: settings.TurnOffPluggedInLevel.State = state; break;
                    case SystemLedPowerSettingsModeEnum.Linked: settings.TurnOffLinkStateLevel.State = state; break;
                }
                retValue = DataSet(settings);
            }

            if (_systemLightingFeature != null)
            {
                SystemLighting lighting = new SystemLighting();
                lighting.Device = device;
                if (isStored && _systemLightingFeature.Get(ref lighting))
                {
                    _systemLightingFeature.SetSystemLedPowerSettings(settings);
                    retValue = _systemLightingFeature.DeviceSetExt(lighting);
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
