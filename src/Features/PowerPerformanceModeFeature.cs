/*
 * Keeps two performance-mode records, one for mains power and one for battery, in store through
 * the base class's data resolver. It pushes the record that matches the current power state to
 * hardware through a PerformanceModeFeature. That feature, along with a WattageFeature and an
 * AdapterPowerFeature, is assigned after construction through write-only properties, and methods
 * that need them check for null and skip or log. The setters copy the record's Device and Profile
 * onto both nested records, save synchronously, and often start the hardware write on a background
 * thread. The profile-application methods read the stored record, align its fan ranges with
 * firmware values through ValidateFanSpeedSettingFromFW, save the record when it changed, then
 * write the active record to the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Common.Configurator;
using Common.Internal;
using Contract.Common;
using Contract.System.PerformanceModeLib;
using SystemFeaturesLib.Common;

namespace Configurator.Features
{
    /// <summary>
    /// One PowerPerformanceMode carries both nested PerformanceMode records; the device and data
    /// work for each nested record is handed to PerformanceModeFeature, and this class only chooses
    /// which record goes where.
    /// </summary>
    public class PowerPerformanceModeFeature : ConfiguratorFeature<PowerPerformanceMode, IDeviceFeatureResolver<PowerPerformanceMode>,IDataFeatureResolver<PowerPerformanceMode>>
    {
        private readonly ISFPowerPerformanceModeResolver _sfPowerPerformanceResolver;
        /// <summary>
        /// Read only in ProcessPerformanceMode, to check that the device has the wattage feature
        /// before a wattage write.
        /// </summary>
        private readonly IFeatureManager _featureManager;
        /// <summary>
        /// These three collaborators stay null until their write-only properties are assigned;
        /// every use below checks for null first.
        /// </summary>
        private WattageFeature _wattageFeature;
        private PerformanceModeFeature _performanceModeFeature;
        private AdapterPowerFeature _adapterPowerFeature;
        /// <summary>
        /// Registers under PowerPerformanceMode's id and name; the collaborating features are not
        /// constructor arguments, so device writes stay skipped until SetPerformanceMode is
        /// assigned.
        /// </summary>
        public PowerPerformanceModeFeature(IDeviceInstance device, ITextLogger logger,
            IEnumerable<IDataFeatureResolver<PowerPerformanceMode>> dataResolvers
            , ISFPowerPerformanceModeResolver sfPowerPerformanceResolver
            , IFeatureManager featureManager)
            : base(PowerPerformanceMode._id, PowerPerformanceMode._name, device, logger, dataResolvers)
        {
            _sfPowerPerformanceResolver = sfPowerPerformanceResolver;
            _featureManager = featureManager;
        }

        protected override Profile GetProfile(PowerPerformanceMode powerPerformanceMode)
        {
            return powerPerformanceMode.Profile;
        }

        /// <summary>
        /// Factory hooks the base class uses to build empty records keyed by profile, or by device
        /// and profile.
        /// </summary>
        protected override PowerPerformanceMode GetNewInstanceWithProfile(Profile profile)
        {
            return new PowerPerformanceMode
            {
                Profile = profile
            };
        }
        protected override PowerPerformanceMode GetNewInstanceWithDeviceAndProfile(Device device, Profile profile)
        {
            return new PowerPerformanceMode
            {
                Device = device,
                Profile = profile
            };
        }

        /// <summary>
        /// The returned value comes only from a save, never from the hardware write. With the mains
        /// power state the whole item is saved. On battery, the stored record is read back and only
        /// its battery Mode is replaced before saving, so the other stored fields survive.
        /// </summary>
        protected override bool DeviceSet(PowerPerformanceMode item)
        {
            var result = false;

            // Both nested records need the parent's Device and Profile, because DeviceSetExt
            // receives a nested record on its own and would otherwise not know which device and
            // profile to target.
            item.PluggedInPerformanceMode.Device = item.Device;
            item.PluggedInPerformanceMode.Profile = item.Profile;

            item.OnBatteryPerformanceMode.Device = item.Device;
            item.OnBatteryPerformanceMode.Profile = item.Profile;

            // Any status other than Offline, including Unknown, takes the mains path.
            if (SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Offline)
            {
                if (_performanceModeFeature != null)
                {
                    // The device write runs on a separate thread that is started and never joined,
                    // so the value this method returns does not wait for it; a device failure is
                    // only logged.
                    var thread = new System.Threading.Thread(() =>
                   {
                       try
                       {
                           _performanceModeFeature.DeviceSetExt(item.PluggedInPerformanceMode);
                       }
                       catch (Exception e)
                       {
                           _logger.Error(e.Message);
                       }
                   });
                    thread.Start();
                }
                // The returned result is the save result.
                result = DataSet(item);
            }
            else
            {
                // On battery, only Balanced and Ultrabook are written to hardware; any other mode
                // is only stored.
                if (item.OnBatteryPerformanceMode.Mode == PerformanceModeType.Balanced || item.OnBatteryPerformanceMode.Mode == PerformanceModeType.Ultrabook)
                {
                    if (_performanceModeFeature != null)
                    {
                        var thread = new System.Threading.Thread(() =>
                        {
                            try
                            {
                                // The Auto flag is set on the caller's own object inside the
                                // thread, so that object can change after this method has
                                // returned.
                                if (item.OnBatteryPerformanceMode.Mode == PerformanceModeType.Balanced)
                                {
                                    item.OnBatteryPerformanceMode.BalancedSetting.Auto = 1;
                                }
                                if (item.OnBatteryPerformanceMode.Mode == PerformanceModeType.Ultrabook)
                                {
                                    item.OnBatteryPerformanceMode.UltrabookSetting.Auto = 1;
                                }
                                _performanceModeFeature.DeviceSetExt(item.OnBatteryPerformanceMode);
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e.Message);
                            }
                        });
                        thread.Start();
                    }
                }
                // The record built here has no Device or Profile set, so the stored record is
                // looked up with those left unset.
                var itemInDB = new PowerPerformanceMode();
                // When the read fails, nothing is saved and the method returns false, even if a
                // hardware write was started.
                if (!DataGet(ref itemInDB))
                {
                    _logger.Error("Set Performance mode: Failed to get performance from data.");
                }
                else
                {
                    // Only the Mode value is merged. The stored battery settings and the whole
                    // mains record stay as they were read.
                    itemInDB.OnBatteryPerformanceMode.Mode = item.OnBatteryPerformanceMode.Mode;
                    result = DataSet(itemInDB);
                }
            }

            return result;
        }

        /// <summary>
        /// The three properties below are write-only and have no getters; assigning null turns the
        /// matching behaviour off again.
        /// </summary>
        public AdapterPowerFeature SetAdapterPowerFeature
        {
            set
            {
                _adapterPowerFeature = value;
            }
        }

        public WattageFeature SetWattageFeature
        {
            set
            {
                _wattageFeature = value;
            }
        }

        public PerformanceModeFeature SetPerformanceMode
        {
            set
            {
                _performanceModeFeature = value;
            }
        }

        /// <summary>
        /// Records are only read and overwritten, never added or removed, so Add and Delete always
        /// throw.
        /// </summary>
        public override bool Add(ref PowerPerformanceMode item)
        {
            throw new NotSupportedException();
        }

        public override bool Delete(PowerPerformanceMode item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads only from the data store; the device is not queried.
        /// </summary>
        public override bool Get(ref PowerPerformanceMode item)
        {
            return DataGet(ref item);
        }

        /// <summary>
        /// True only when both calls return true. DeviceSet already saves (the whole item on mains,
        /// the merged record on battery), so DataSet then writes the full item afterwards. On
        /// mains, a true result does not confirm the hardware write, which may still be running.
        /// </summary>
        public override bool Set(PowerPerformanceMode item)
        {
            var result = true;
            //update to device
            if (!DeviceSet(item))
                result = false;
            //update to db
            if (!DataSet(item))
                result = false;

            return result;
        }

        /// <summary>
        /// Same flow as DeviceSet, but on battery the Mode is merged into the stored record of
        /// every given device. The result is that of the last device read that worked. An empty
        /// list leaves the result false.
        /// </summary>
        public bool SetWithDevices(PowerPerformanceMode item, IEnumerable<Device> Devices)
        {
            var result = false;

            // Same reason as in DeviceSet: the nested records are sent to the device on their own
            // and need the parent's Device and Profile.
            item.PluggedInPerformanceMode.Device = item.Device;
            item.PluggedInPerformanceMode.Profile = item.Profile;

            item.OnBatteryPerformanceMode.Device = item.Device;
            item.OnBatteryPerformanceMode.Profile = item.Profile;


            if (SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Offline)
            {
                if (_performanceModeFeature != null)
                {
                    var thread = new System.Threading.Thread(() =>
                    {
                        try
                        {
                            _performanceModeFeature.DeviceSetExt(item.PluggedInPerformanceMode);
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e.Message);
                        }
                    });
                    thread.Start();
                }
                result = DataSet(item);
            }
            else
            {
                if (item.OnBatteryPerformanceMode.Mode == PerformanceModeType.Balanced || item.OnBatteryPerformanceMode.Mode == PerformanceModeType.Ultrabook)
                {
                    if (_performanceModeFeature != null)
                    {
                        var thread = new System.Threading.Thread(() =>
                        {
                            try
                            {
                                if (item.OnBatteryPerformanceMode.Mode == PerformanceModeType.Balanced)
                                {
                                    item.OnBatteryPerformanceMode.BalancedSetting.Auto = 1;
                                }
                                if (item.OnBatteryPerformanceMode.Mode == PerformanceModeType.Ultrabook)
                                {
                                    item.OnBatteryPerformanceMode.UltrabookSetting.Auto = 1;
                                }
                                _performanceModeFeature.DeviceSetExt(item.OnBatteryPerformanceMode);
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e.Message);
                            }
                        });
                        thread.Start();
                    }
                }

                // Each given device gets its own read, merge and save, while the hardware write
                // above still targets item.Device.
                foreach (var device in Devices)
                {
                    // Looking up by device alone leaves Profile unset on this record.
                    var itemInDB = new PowerPerformanceMode { Device = device };
                    if (!DataGet(ref itemInDB))
                    {
                        _logger.Error("Set Performance mode: Failed to get performance from data.");
                        continue;
                    }
                    else
                    {
                        itemInDB.OnBatteryPerformanceMode.Mode = item.OnBatteryPerformanceMode.Mode;
                        // Each successful save overwrites result. For example, with three devices
                        // where the third read fails, the result is the second device's save
                        // result.
                        result = DataSet(itemInDB);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Public entry points to the protected DeviceSet and DataSet, for callers outside the
        /// class hierarchy.
        /// </summary>
        public bool DeviceSetExt(PowerPerformanceMode item)
        {
            return DeviceSet(item);
        }

        public bool DataSetExt(PowerPerformanceMode item)
        {
            return DataSet(item);
        }

        /// <summary>
        /// Expose the resolvers held by the base class.
        /// </summary>
        public IDataFeatureResolver<PowerPerformanceMode> GetDataResolver()
        {
            return _dataResolver;
        }

        public IDeviceFeatureResolver<PowerPerformanceMode> GetDeviceResolver()
        {
            return _deviceResolver;
        }

        /// <summary>
        /// Reads the stored record for the device and makes the item take its Profile and Device.
        /// It stores the item as the battery record and saves. Only when the power line is Offline,
        /// and the feature is assigned, is the item also written to hardware synchronously, and
        /// then that write's result replaces the save result. For example, a save that succeeds
        /// followed by a failed write returns false. A failed read saves nothing and returns false.
        /// </summary>
        public bool SetOnBatteryPerformanceMode(Device device, PerformanceMode item)
        {
            var result = false;
            var itemInDB = new PowerPerformanceMode { Device = device };
            if (DataGet(ref itemInDB))
            {
                // The item takes the stored Profile, so the save and the hardware write both land
                // on the profile already on record, not on one the caller set.
                item.Profile = itemInDB.Profile;
                item.Device = itemInDB.Device;

                itemInDB.OnBatteryPerformanceMode = item;
                // update to db
                result = DataSet(itemInDB);
                //update to device
                if (SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline &&
                    _performanceModeFeature != null)
                {
                    result = _performanceModeFeature.DeviceSetExt(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Mirrors SetOnBatteryPerformanceMode for the mains record. The synchronous hardware write
        /// happens only when the power line is not Offline, and its result likewise replaces the
        /// save result.
        /// </summary>
        public bool SetPluggedInPerformanceModeWithData(Device device, PerformanceMode item)
        {
            var result = false;
            var itemInDB = new PowerPerformanceMode { Device = device };
            if (DataGet(ref itemInDB))
            {
                item.Profile = itemInDB.Profile;
                item.Device = itemInDB.Device;

                itemInDB.PluggedInPerformanceMode = item;
                // update to db
                result = DataSet(itemInDB);
                //update to device
                if (SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Offline &&
                    _performanceModeFeature != null)
                {
                    result = _performanceModeFeature.DeviceSetExt(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike SetPluggedInPerformanceModeWithData, the record is saved only when the adapter
        /// feature is assigned and its m_isLowWattage is 0. Otherwise the store is left alone. For
        /// example, with no adapter feature on battery, the read succeeds but the result stays
        /// false. With no adapter feature on mains, the result is just the hardware write's result.
        /// </summary>
        public bool SetPluggedInPerformanceMode(Device device, PerformanceMode item)
        {
            var result = false;
            var itemInDB = new PowerPerformanceMode { Device = device };
            if (DataGet(ref itemInDB))
            {
                item.Profile = itemInDB.Profile;
                item.Device = itemInDB.Device;

                // update to db
                if (_adapterPowerFeature != null &&
                    _adapterPowerFeature.m_isLowWattage == 0)
                {
                    itemInDB.PluggedInPerformanceMode = item;
                    result = DataSet(itemInDB);
                }

                //update to device
                if (SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Offline &&
                    _performanceModeFeature != null)
                {
                    // The hardware write's result replaces any save result.
                    result = _performanceModeFeature.DeviceSetExt(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Compares fifteen values (FanRPMDefault, FanMin and FanMax for the five modes) between
        /// item and the firmware copy. If any one differs, all fifteen are copied from firmware and
        /// logged. For example, a stored Gaming FanMax of 4800 against a firmware value of 5000
        /// rewrites every mode's range and returns true. The item is changed in place, so the
        /// caller's nested record carries the new values.
        /// </summary>
        bool ValidateFanSpeedSettingFromFW(Device device, PerformanceMode itemFromFW, PerformanceMode item, bool isNewProfile, Profile profile)
        {
            var result = false;
             //check conflict between fw default setting and profile setting
            if (
                item.BalancedSetting.FanRPMDefault != itemFromFW.BalancedSetting.FanRPMDefault ||
                item.BalancedSetting.FanMin != itemFromFW.BalancedSetting.FanMin ||
                item.BalancedSetting.FanMax != itemFromFW.BalancedSetting.FanMax ||

                item.UltrabookSetting.FanRPMDefault != itemFromFW.UltrabookSetting.FanRPMDefault ||
                item.UltrabookSetting.FanMin != itemFromFW.UltrabookSetting.FanMin ||
                item.UltrabookSetting.FanMax != itemFromFW.UltrabookSetting.FanMax ||

                item.GamingSetting.FanRPMDefault != itemFromFW.GamingSetting.FanRPMDefault ||
                item.GamingSetting.FanMin != itemFromFW.GamingSetting.FanMin ||
                item.GamingSetting.FanMax != itemFromFW.GamingSetting.FanMax ||

                item.ProductivitySetting.FanRPMDefault != itemFromFW.ProductivitySetting.FanRPMDefault ||
                item.ProductivitySetting.FanMin != itemFromFW.ProductivitySetting.FanMin ||
                item.ProductivitySetting.FanMax != itemFromFW.ProductivitySetting.FanMax ||

                item.CustomSetting.FanRPMDefault != itemFromFW.CustomSetting.FanRPMDefault ||
                item.CustomSetting.FanMin != itemFromFW.CustomSetting.FanMin ||
                item.CustomSetting.FanMax != itemFromFW.CustomSetting.FanMax )
            {
                item.BalancedSetting.FanRPMDefault = itemFromFW.BalancedSetting.FanRPMDefault;
                item.BalancedSetting.FanMin = itemFromFW.BalancedSetting.FanMin;
                item.BalancedSetting.FanMax = itemFromFW.BalancedSetting.FanMax;
                item.UltrabookSetting.FanRPMDefault = itemFromFW.UltrabookSetting.FanRPMDefault;
                item.UltrabookSetting.FanMin = itemFromFW.UltrabookSetting.FanMin;
                item.UltrabookSetting.FanMax = itemFromFW.UltrabookSetting.FanMax;
                item.GamingSetting.FanRPMDefault = itemFromFW.GamingSetting.FanRPMDefault;
                item.GamingSetting.FanMin = itemFromFW.GamingSetting.FanMin;
                item.GamingSetting.FanMax = itemFromFW.GamingSetting.FanMax;
                item.ProductivitySetting.FanRPMDefault = itemFromFW.ProductivitySetting.FanRPMDefault;
                item.ProductivitySetting.FanMin = itemFromFW.ProductivitySetting.FanMin;
                item.ProductivitySetting.FanMax = itemFromFW.ProductivitySetting.FanMax;
                item.CustomSetting.FanRPMDefault = itemFromFW.CustomSetting.FanRPMDefault;
                item.CustomSetting.FanMin = itemFromFW.CustomSetting.FanMin;
                item.CustomSetting.FanMax = itemFromFW.CustomSetting.FanMax;

                result = true;

                _logger.Info(string.Format("SetActiveProfileToDevice: Overwrite PerformanceMode defaults " +
                    "[Balanced - {0}] [Ultrabook - {1}] [Gaming - {2}] [Productivity - {3}] [Custom - {4}]",
                    itemFromFW.BalancedSetting.FanRPMDefault, itemFromFW.UltrabookSetting.FanRPMDefault, itemFromFW.GamingSetting.FanRPMDefault,
                    itemFromFW.ProductivitySetting.FanRPMDefault, itemFromFW.CustomSetting.FanRPMDefault));
                _logger.Info(string.Format("SetActiveProfileToDevice: Overwrite PerformanceMode min " +
                    "[Balanced - {0}] [Ultrabook - {1}] [Gaming - {2}] [Productivity - {3}] [Custom - {4}]",
                    itemFromFW.BalancedSetting.FanMin, itemFromFW.UltrabookSetting.FanMin, itemFromFW.GamingSetting.FanMin,
                    itemFromFW.ProductivitySetting.FanMin, itemFromFW.CustomSetting.FanMin));
                _logger.Info(string.Format("SetActiveProfileToDevice: Overwrite PerformanceMode max " +
                    "[Balanced - {0}] [Ultrabook - {1}] [Gaming - {2}] [Productivity - {3}] [Custom - {4}]",
                    itemFromFW.BalancedSetting.FanMax, itemFromFW.UltrabookSetting.FanMax, itemFromFW.GamingSetting.FanMax,
                    itemFromFW.ProductivitySetting.FanMax, itemFromFW.CustomSetting.FanMax));
            }

            // A new profile also starts each mode's FanRPM at the firmware default and forces a
            // true result, so the caller saves even when the ranges already matched.
            if (isNewProfile)
            {
                item.BalancedSetting.FanRPM = itemFromFW.BalancedSetting.FanRPMDefault;
                item.UltrabookSetting.FanRPM = itemFromFW.UltrabookSetting.FanRPMDefault;
                item.GamingSetting.FanRPM = itemFromFW.GamingSetting.FanRPMDefault;
                item.ProductivitySetting.FanRPM = itemFromFW.ProductivitySetting.FanRPMDefault;
                item.CustomSetting.FanRPM = itemFromFW.CustomSetting.FanRPMDefault;

                result = true;
            }

            return result;
        }

        /// <summary>
        /// Syncs the stored mains and battery settings with the firmware fan ranges, then applies
        /// the set that matches systemPowerStatus. Nothing is done before SetPerformanceMode is
        /// assigned.
        /// </summary>
        public void SetPerformanceModeToProfile(Device device, bool isNewProfile, Profile profile, PowerStatusEnum systemPowerStatus)
        {
            if (_performanceModeFeature == null)
            {
                _logger.Error("_performanceModeFeature is null.");
                return;
            }
            var itemInDB = new PowerPerformanceMode { Device = device, Profile = profile };
            // The read's return value is not checked, so the steps below run on the record as
            // DataGet left it.
            DataGet(ref itemInDB);
            //Overwrite value with what is from the firmware
            var firmwarePerformanceMode = new PerformanceMode { Device = device, Profile = profile };
            // The firmware ranges are fetched once and reused for both the mains and battery
            // records.
            _performanceModeFeature.GetManualFanSpeedRange(ref firmwarePerformanceMode);
            bool pluggedInChanged = ValidateFanSpeedSettingFromFW(device, firmwarePerformanceMode, itemInDB.PluggedInPerformanceMode, isNewProfile, profile);
            itemInDB.PluggedInPerformanceMode.Device = itemInDB.Device;
            itemInDB.PluggedInPerformanceMode.Profile = itemInDB.Profile;
            // Each save writes the whole record. When both records changed, the second save
            // repeats the mains changes along with the battery ones.
            if (pluggedInChanged && !DataSet(itemInDB))
            {
                _logger.Error("Failed to save active performance mode.");
            }
            bool onBatteryChanged = ValidateFanSpeedSettingFromFW(device, firmwarePerformanceMode, itemInDB.OnBatteryPerformanceMode, isNewProfile, profile);
            itemInDB.OnBatteryPerformanceMode.Device = itemInDB.Device;
            itemInDB.OnBatteryPerformanceMode.Profile = itemInDB.Profile;
            if (onBatteryChanged && !DataSet(itemInDB))
            {
                _logger.Error("Failed to save active performance mode.");
            }

            // Only PowerStatusEnum.Power selects the mains record; every other status takes the
            // battery path.
            if (systemPowerStatus == PowerStatusEnum.Power)
            {
                if (!_performanceModeFeature.DeviceSetExt(itemInDB.PluggedInPerformanceMode))
                {
                    _logger.Error("Failed to set active performance mode.");
                    return;
                }
            }
            else
            {
                // The Auto flag is set after the saves, so the stored record keeps its previous
                // Auto value. Unlike DeviceSet, every battery mode is written here, not just
                // Balanced and Ultrabook.
                if (itemInDB.OnBatteryPerformanceMode.Mode == PerformanceModeType.Balanced)
                {
                    itemInDB.OnBatteryPerformanceMode.BalancedSetting.Auto = 1;
                }

                if (itemInDB.OnBatteryPerformanceMode.Mode == PerformanceModeType.Ultrabook)
                {
                    itemInDB.OnBatteryPerformanceMode.UltrabookSetting.Auto = 1;
                }

                if (!_performanceModeFeature.DeviceSetExt(itemInDB.OnBatteryPerformanceMode))
                {
                    _logger.Error("Profile to device: Failed to set performance low power mode auto to device.");
                }
            }
        }

        /// <summary>
        /// Does the same fan-range sync and save as SetPerformanceModeToProfile, then adds two
        /// mains-only rules. When the adapter's m_isLowWattage is 1, Balanced is written in place
        /// of the stored mode. When the stored mode is Custom and the device has the wattage
        /// feature, the stored wattage for the profile is also pushed. The battery path is the same
        /// as in SetPerformanceModeToProfile.
        /// </summary>
        public void ProcessPerformanceMode(Device device, bool isNewProfile, Profile profile, PowerStatusEnum systemPowerStatus)
        {
            if (_performanceModeFeature == null)
            {
                _logger.Error("_performanceModeFeature is null.");
                return;
            }
            var itemInDB = new PowerPerformanceMode { Device = device, Profile = profile };
            DataGet(ref itemInDB);

            var firmwarePerformanceMode = new PerformanceMode { Device = device, Profile = profile };
            _performanceModeFeature.GetManualFanSpeedRange(ref firmwarePerformanceMode);

            _logger.Info(string.Format("ProcessPerformanceMode: Profile Get (Auto): {0}, Firmware Get (Auto): {1}", itemInDB.PluggedInPerformanceMode.BalancedSetting.Auto, firmwarePerformanceMode.BalancedSetting.Auto));

            //Overwrite value with what is from the firmware
            bool pluggedInChanged = ValidateFanSpeedSettingFromFW(device, firmwarePerformanceMode, itemInDB.PluggedInPerformanceMode, isNewProfile, profile);
            itemInDB.PluggedInPerformanceMode.Device = itemInDB.Device;
            itemInDB.PluggedInPerformanceMode.Profile = itemInDB.Profile;
            if (pluggedInChanged && !DataSet(itemInDB))
            {
                _logger.Error("Failed to save active performance mode.");
            }

            bool onBatteryChanged = ValidateFanSpeedSettingFromFW(device, firmwarePerformanceMode, itemInDB.OnBatteryPerformanceMode, isNewProfile, profile);
            itemInDB.OnBatteryPerformanceMode.Device = itemInDB.Device;
            itemInDB.OnBatteryPerformanceMode.Profile = itemInDB.Profile;
            if (onBatteryChanged && !DataSet(itemInDB))
            {
                _logger.Error("Failed to save active performance mode.");
            }

            if (systemPowerStatus == PowerStatusEnum.Power)
            {
                if (_adapterPowerFeature != null &&
                    _adapterPowerFeature.m_isLowWattage == 1)
                {
                    // This record carries only the device, Balanced mode and the mains record's
                    // BalancedSetting. Its Profile is left unset, and the stored mains mode is
                    // ignored while m_isLowWattage is 1.
                    var perf = new PerformanceMode
                    {
                        Device = device,
                        Mode = PerformanceModeType.Balanced
                    };
                    perf.BalancedSetting = itemInDB.PluggedInPerformanceMode.BalancedSetting;
                    
                    if (!_performanceModeFeature.DeviceSetExt(perf))
                    {
                        _logger.Error("PowerStatusUpdateEvent: Failed to set performance bal auto to device when _isLowWattageAdapter connected.");
                        return;
                    }
                }
                else
                {
                    // A failed mode write is only logged; the wattage step below still runs.
                    if (!_performanceModeFeature.DeviceSetExt(itemInDB.PluggedInPerformanceMode))
                    {
                        _logger.Error("Failed to set active performance mode.");
                    }

                    //set wattage in system feature when applied performance mode is Custom
                    if (itemInDB.PluggedInPerformanceMode.Mode == PerformanceModeType.Custom
                        && _featureManager.HasFeature(device, Contract.System.WattageLib.Wattage._id))
                    {
                        var wattage = new Contract.System.WattageLib.Wattage
                        {
                            Device = device,
                            Profile = profile
                        };

                        // Short-circuit order: an unassigned wattage feature, a failed read, or a
                        // failed device write each end the method with the same error.
                        if (_wattageFeature == null ||
                            !_wattageFeature.Get(ref wattage) ||
                            !_wattageFeature.DeviceSetMw(wattage))
                        {
                            _logger.Error("Failed to set active wattage.");
                            return;
                        }
                    }
                }
            }
            else
            {
                if (itemInDB.OnBatteryPerformanceMode.Mode == PerformanceModeType.Balanced)
                {
                    itemInDB.OnBatteryPerformanceMode.BalancedSetting.Auto = 1;
                }

                if (itemInDB.OnBatteryPerformanceMode.Mode == PerformanceModeType.Ultrabook)
                {
                    itemInDB.OnBatteryPerformanceMode.UltrabookSetting.Auto = 1;
                }

                if (!_performanceModeFeature.DeviceSetExt(itemInDB.OnBatteryPerformanceMode))
                {
                    _logger.Error("Profile to device: Failed to set performance low power mode auto to device.");
                }
            }
        }

        /// <summary>
        /// Base hook that re-targets a record at another profile.
        /// </summary>
        protected override void SetProfile(ref PowerPerformanceMode item, Profile profile)
        {
            item.Profile = profile;
        }
    }
}
