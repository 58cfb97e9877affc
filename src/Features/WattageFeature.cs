/*
 * Manages a device's CPU and GPU wattage modes. It keeps them in stored profile data through the
 * data resolver, and writes or reads them on the device through the _rzCtlMW wrapper's
 * DeviceConfig_AdvFanModeWattage parameter, where Id 1 addresses the CPU and Id 2 the GPU. Set
 * picks between the plugged-in and on-battery modes by the current Windows power line status, and
 * it runs each device write on its own thread. DeviceGetExt reads both values back into whichever
 * pair of fields matches the power status at read time. Device reads and writes return false while
 * _rzCtlMW is null.
 */
using Common.Internal;
using System;
using Contract.System.WattageLib;
using Contract.DeviceFeature;
using Contract.Common;
using Contract.System;

using System.Threading;
using System.Windows.Forms;

namespace Configurator.Features
{
    public class WattageFeature : ConfiguratorFeature<Wattage, IDeviceFeatureResolver<Wattage>, IDataFeatureResolver<Wattage>>
    {
        /// <summary>
        /// Registers the feature under Wattage._id and Wattage._name and hands the device, logger
        /// and data resolvers to the base class.
        /// </summary>
        public WattageFeature(IDeviceInstance device, ITextLogger logger, System.Collections.Generic.IEnumerable<IDataFeatureResolver<Wattage>> dataResolvers)
            : base(Wattage._id, Wattage._name, device, logger, dataResolvers)
        {

        }
        protected override Profile GetProfile(Wattage wattage)
        {
            return wattage.Profile;
        }

        /// <summary>
        /// Builds a Wattage that holds only the given profile; its device and mode fields keep
        /// their defaults.
        /// </summary>
        protected override Wattage GetNewInstanceWithProfile(Profile profile)
        {
            return new Wattage() { Profile = profile };
        }

        /// <summary>
        /// Like GetNewInstanceWithProfile, but the new Wattage also carries the device.
        /// </summary>
        protected override Wattage GetNewInstanceWithDeviceAndProfile(Device device, Profile profile)
        {
            return new Wattage() { Device = device, Profile = profile };
        }

        /// <summary>
        /// Add, Delete and Get work only on stored data; none of them touches the device.
        /// </summary>
        public override bool Add(ref Wattage item)
        {
            return DataAdd(ref item);
        }

        public override bool Delete(Wattage item)
        {
            return DataDelete(item);
        }

        public override bool Get(ref Wattage item)
        {
            return DataGet(ref item);
        }

        /// <summary>
        /// The result comes only from DataSet, never from the device write; with no data resolver
        /// it is false.
        /// </summary>
        public override bool Set(Wattage item)
        {
            bool res = false;

            // Only Offline selects the battery branch, so Unknown is handled the same as plugged
            // in.
            System.Windows.Forms.PowerLineStatus powerLineStatus = SystemInformation.PowerStatus.PowerLineStatus;

            if (powerLineStatus == PowerLineStatus.Offline)
            {
                // On battery the stored data is written first; both battery branches return its
                // result, or false when there is no data resolver.
                if (_dataResolver != null)
                {
                    res = DataSet(item);
                }

                // Both on-battery modes must be set; for example, a set CPU mode with GPU None
                // skips the device write, though DataSet has already run.
                if (item.OnBatteryCPUWattageMode != WattageMode.None && item.OnBatteryGPUWattageMode != WattageMode.None)
                {
                    _logger.Info(string.Format("Setting wattage for {0} as it found valid values for On battery CPU and GPU", item.Device.Product_ID));
                    // The device write runs on a new thread, so its result is never seen by the
                    // caller; failures and exceptions are only logged.
                    new Thread(() =>
                    {
                        try
                        {
                            DeviceSetMwOnBattery(item);
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e.Message);
                        }
                    }).Start();

                    _logger.Info(string.Format("Setting wattage for {0} as it supports on battery CPU and GPU wattage", item.Device.Product_ID));
                    return res;
                }
                else
                {
                    // Reached when either on-battery mode is None, so nothing is sent to the
                    // device.
                    _logger.Info(string.Format("Skip setting wattage for {0} as it's running on battery", item.Device.Product_ID));
                    return res;
                }
            }
            else
            {
                // When plugged in (or Unknown), the plugged-in modes are sent on a new thread that
                // starts before DataSet, so the device write and the data store can run at the
                // same time.
                new Thread(() =>
                {
                    try
                    {
                        DeviceSetMw(item);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e.Message);
                    }
                }).Start();

                if (_dataResolver != null)
                {
                    res = DataSet(item);
                }

                return res;
            }


        }

        /// <summary>
        /// Passes straight to the base class's DeviceSet and returns its result.
        /// </summary>
        public bool DeviceSetExt(Wattage item)
        {
            return DeviceSet(item);
        }

        /// <summary>
        /// Sends the CPU mode as Id 1, then the GPU mode as Id 2, casting each WattageMode to int.
        /// A None mode is skipped rather than sent; for example, CPU None with GPU set sends only
        /// Id 2. A failed CPU write returns false at once, so the GPU write is not attempted.
        /// </summary>
        public bool DeviceSetMw(Wattage item)
        {
            if (_rzCtlMW == null)
            {
                _logger.Error(string.Format("Device Managed wrapper is null: {0}", item));
                return false;
            }

            if (item.CPUWattageMode != WattageMode.None)
            {
                RzCtlMW.mcAdvFanModeWattage paramValue = new RzCtlMW.mcAdvFanModeWattage { Id = 1, mode = (int)item.CPUWattageMode };
                object varValueToSend = paramValue;

                if (!_rzCtlMW.SetParamValue("DeviceConfig_AdvFanModeWattage", ref varValueToSend))
                {
                    _logger.Error(string.Format("Failed to set using device DeviceConfig_AdvFanModeWattage: CPU: {0}", item.CPUWattageMode.ToString()));
                    return false;
                }
            }
            else
            {
                _logger.Debug("Skip setting DeviceConfig_AdvFanModeWattage for CPU");
            }

            if (item.GPUWattageMode != WattageMode.None)
            {
                RzCtlMW.mcAdvFanModeWattage paramValue = new RzCtlMW.mcAdvFanModeWattage { Id = 2, mode = (int)item.GPUWattageMode };
                object varValueToSend = paramValue;

                if (!_rzCtlMW.SetParamValue("DeviceConfig_AdvFanModeWattage", ref varValueToSend))
                {
                    _logger.Error(string.Format("Failed to set using device DeviceConfig_AdvFanModeWattage: GPU: {0}", item.GPUWattageMode.ToString()));
                    return false;
                }
            }
            else
            {
                _logger.Debug("Skip setting DeviceConfig_AdvFanModeWattage for GPU");
            }

            return true;
        }

        /// <summary>
        /// Follows the same sequence as DeviceSetMw but uses the on-battery CPU and GPU modes; it
        /// returns true only when every non-None mode was accepted by SetParamValue.
        /// </summary>
        public bool DeviceSetMwOnBattery(Wattage item)
        {
            if (_rzCtlMW == null)
            {
                _logger.Error(string.Format("Device Managed wrapper is null: {0}", item));
                return false;
            }

            if (item.OnBatteryCPUWattageMode != WattageMode.None)
            {
                RzCtlMW.mcAdvFanModeWattage paramValue = new RzCtlMW.mcAdvFanModeWattage { Id = 1, mode = (int)item.OnBatteryCPUWattageMode };
                object varValueToSend = paramValue;

                if (!_rzCtlMW.SetParamValue("DeviceConfig_AdvFanModeWattage", ref varValueToSend))
                {
                    _logger.Error(string.Format("Failed to set using device DeviceConfig_AdvFanModeWattage: CPU: {0}", item.OnBatteryCPUWattageMode.ToString()));
                    return false;
                }
            }
            else
            {
                _logger.Debug("Skip setting DeviceConfig_AdvFanModeWattage for CPU");
            }

            if (item.OnBatteryGPUWattageMode != WattageMode.None)
            {
                RzCtlMW.mcAdvFanModeWattage paramValue = new RzCtlMW.mcAdvFanModeWattage { Id = 2, mode = (int)item.OnBatteryGPUWattageMode };
                object varValueToSend = paramValue;

                if (!_rzCtlMW.SetParamValue("DeviceConfig_AdvFanModeWattage", ref varValueToSend))
                {
                    _logger.Error(string.Format("Failed to set using device DeviceConfig_AdvFanModeWattage: GPU: {0}", item.OnBatteryGPUWattageMode.ToString()));
                    return false;
                }
            }
            else
            {
                _logger.Debug("Skip setting DeviceConfig_AdvFanModeWattage for GPU");
            }

            return true;
        }

        /// <summary>
        /// Reads the CPU value (Id 1) and then the GPU value (Id 2). A failed CPU read returns
        /// false before the GPU read, while a failed GPU read leaves the CPU field already updated.
        /// </summary>
        public bool DeviceGetExt(ref Wattage item)
        {
            if (_rzCtlMW == null)
            {
                _logger.Error("Device Managed wrapper is null.");
                return false;
            }

            RzCtlMW.mcAdvFanModeWattage paramValue = new RzCtlMW.mcAdvFanModeWattage();
            paramValue.Id = 1;
            // GetParamValue replaces this boxed value through ref, and the mode of what comes back
            // is cast to WattageMode.
            object varValueToSend = paramValue;

            if (!_rzCtlMW.GetParamValue("DeviceConfig_AdvFanModeWattage", ref varValueToSend))
            {
                _logger.Error(string.Format("Failed to get using device DeviceConfig_AdvFanModeWattage: CPU: {0}", item.CPUWattageMode.ToString()));
                return false;
            }
            else
            {
                // Power status decides which field receives the value: Offline fills the
                // on-battery field, and anything else fills the plugged-in field.
                System.Windows.Forms.PowerLineStatus powerLineStatus = SystemInformation.PowerStatus.PowerLineStatus;
                if (powerLineStatus == PowerLineStatus.Offline)
                {
                    item.OnBatteryCPUWattageMode = (WattageMode)((RzCtlMW.mcAdvFanModeWattage)varValueToSend).mode;
                }
                else
                {
                    item.CPUWattageMode = (WattageMode)((RzCtlMW.mcAdvFanModeWattage)varValueToSend).mode;
                }
                
            }

            // Only Id changes before the second read; the GPU value is again taken from what
            // GetParamValue returns.
            paramValue.Id = 2;
            varValueToSend = paramValue;

            if (!_rzCtlMW.GetParamValue("DeviceConfig_AdvFanModeWattage", ref varValueToSend))
            {
                _logger.Error(string.Format("Failed to get using device DeviceConfig_AdvFanModeWattage: GPU: {0}", item.GPUWattageMode.ToString()));
                return false;
            }
            else
            {
                // Status is read again here, so if power changes between the two reads, the CPU
                // and GPU values can land in different field pairs.
                System.Windows.Forms.PowerLineStatus powerLineStatus = SystemInformation.PowerStatus.PowerLineStatus;
                if (powerLineStatus == PowerLineStatus.Offline)
                {
                    item.OnBatteryGPUWattageMode = (WattageMode)((RzCtlMW.mcAdvFanModeWattage)varValueToSend).mode;
                }
                else
                {
                    item.GPUWattageMode = (WattageMode)((RzCtlMW.mcAdvFanModeWattage)varValueToSend).mode;
                }
            }

            return true;
        }



        protected override void SetProfile(ref Wattage item, Profile profile)
        {
            item.Profile = profile;
        }

        /// <summary>
        /// Init and Deinit forward the device to the base wrapper's setup and teardown; Init
        /// returns the setup's result.
        /// </summary>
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
