/*
 * Reads the adapter power level (low-power flag, current and recommended wattage) from the managed
 * wrapper parameter "DeviceConfig_AdapterLevel", caches it in three public properties and reports
 * it through an ISFAdapterPowerCallback. Init must be called before any read; until the inherited
 * wrapper is set, reads log and do nothing. DoCheckAdapterPower reads on a background task and
 * reports by callback, while GetAdapterPowerLevel reads synchronously. ChargerFeature copies the
 * cached properties, and Deinit waits briefly on the background read before releasing the wrapper.
 */
using Common.Internal;
using Contract.Common;
using RzCtlMW;
using SystemFeaturesLib.Callback;
using System;
using System.Threading.Tasks;

namespace Configurator.Features
{
    public class AdapterPowerFeature : MwWrapperCommon
    {
        #region Variables
        private readonly ISFAdapterPowerCallback _sfAdapterPowerCallback;
        /// <summary>
        /// Holds only the most recent task started by DoCheckAdapterPower; earlier tasks are not
        /// tracked.
        /// </summary>
        private Task _task;
        #endregion Variables

        #region Members
        /// <summary>
        /// Nonzero means low power; consumers convert with != 0. A failed read leaves all three
        /// values as they were.
        /// </summary>
        public int m_isLowWattage { get; set; }
        public uint m_currentWattage { get; set; }
        public uint m_recommendedWattage { get; set; }
        #endregion Members

        public AdapterPowerFeature(ITextLogger logger, ISFAdapterPowerCallback sfAdapterPowerCallback) : base(logger)
        {
            _sfAdapterPowerCallback = sfAdapterPowerCallback;
        }

        /// <summary>
        /// Always returns 1 at once, before the read completes; the result reaches callers only
        /// through the callback. If the wrapper is null or the read fails, the task logs and
        /// returns without raising the callback.
        /// </summary>
        public int DoCheckAdapterPower(long handle)
        {
            // Calling a c++/cli that calls another C++ Managed ... - Thread it!
            _task = Task.Run(() =>
             {
                if (_rzCtlMW == null)
                {
                    _logger.Error($"Device Managed wrapper is null.");
                    return;
                }

                 // Managed Wrapper
                 object buflevel = new mcAdapterLevel();
                 if (_rzCtlMW.GetParamValue("DeviceConfig_AdapterLevel", ref buflevel) == false)
                 {
                     _logger.Error("Error in GetFromMWWrapper for device: {0}", handle);
                     return;
                 }
                 // These writes happen on the task's thread, not on the caller's.
                 m_isLowWattage = ((mcAdapterLevel)buflevel).isLowPower;
                 m_currentWattage = ((mcAdapterLevel)buflevel).currentWattage;
                 m_recommendedWattage = ((mcAdapterLevel)buflevel).recommendedWattage;
                 if (_sfAdapterPowerCallback != null)
                    _sfAdapterPowerCallback.AdapterPowerChangedSR(handle, ((mcAdapterLevel)buflevel).isLowPower, ((mcAdapterLevel)buflevel).currentWattage, ((mcAdapterLevel)buflevel).recommendedWattage);
                else
                    _logger.Error("_sfAdapterPowerCallback is null");
            });

            return 1;
        }

        /// <summary>
        /// On a null wrapper or a failed read, it returns the previously cached flag, which is 0 if
        /// no read has succeeded yet, so failure is indistinguishable from "not low".
        /// </summary>
        public int GetAdapterPowerLevel(long handle)
        {
            if (_rzCtlMW == null)
            {
                _logger.Error($"Device Managed wrapper is null.");
            }
            else
            {
                // Managed Wrapper
                object buflevel = new mcAdapterLevel();
                if (_rzCtlMW.GetParamValue("DeviceConfig_AdapterLevel", ref buflevel) == false)
                {
                    _logger.Error("Error in GetFromMWWrapper for device: {0}", handle);
                }
                else
                {
                    m_isLowWattage = ((mcAdapterLevel)buflevel).isLowPower;
                    m_currentWattage = ((mcAdapterLevel)buflevel).currentWattage;
                    m_recommendedWattage = ((mcAdapterLevel)buflevel).recommendedWattage;
                }
            }
            return m_isLowWattage;
        }

        /// <summary>
        /// Sends the cached values without reading the device, so they reflect the last successful
        /// read.
        /// </summary>
        public void SendAdapterPowerLevelEvent(long handle)
        {
             if (_sfAdapterPowerCallback != null)
                _sfAdapterPowerCallback.AdapterPowerChangedSR(handle, m_isLowWattage, m_currentWattage, m_recommendedWattage);
            else
                _logger.Error("_sfAdapterPowerCallback is null");
        }
        /// <summary>
        /// Zeroes the low-power flag and current wattage but keeps the recommended wattage. If the
        /// callback is null, the cache is left unchanged.
        /// </summary>
        public void SendOnBatteryEvent(long handle)
        {
            if (_sfAdapterPowerCallback != null)
            {
                m_isLowWattage = 0;
                m_currentWattage = 0;
                _sfAdapterPowerCallback.AdapterPowerChangedSR(handle, m_isLowWattage, m_currentWattage, m_recommendedWattage);
            }
            else
                _logger.Error("_sfAdapterPowerCallback is null");
        }

        #region MW
        public bool Init(Device device)
        {
            return InitMwWrapper(device);
        }

        /// <summary>
        /// Waits at most 1500 ms, and only when the task is in the Running state; a task not yet
        /// started is not waited for.
        /// </summary>
        public void Deinit(Device device)
        {
            if (_task != null)
            {
                if (_task.Status.Equals(TaskStatus.Running))
                {
                    _task.Wait(TimeSpan.FromMilliseconds(1500));
                }
            }

            DeinitMwWrapper(device);
        }
        #endregion MW
    }
}
