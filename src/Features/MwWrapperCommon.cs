/*
 * Holds the logger and one lazily created managed wrapper for a device, so derived features create
 * the wrapper on first need and dispose it only for the device it matches.
 */
using Common.Internal;
using Contract.Common;
using System;

namespace Configurator.Features
{
    public class MwWrapperCommon
    {
        protected readonly ITextLogger _logger;

        protected RzCtlMW.RzCtl_ManagedWrapper _rzCtlMW { get; set; }

        public MwWrapperCommon(ITextLogger logger)
        {
            _logger = logger;          
            _rzCtlMW = null;
        }

        /// <summary>
        /// Creates and initialises the wrapper only when none is held. When one already exists it
        /// returns true without checking which device it was built for. The wrapper is given the
        /// Devices\Mw folder under the binary root.
        /// </summary>
        protected bool InitMwWrapper(Device device)
        {
            if (_rzCtlMW == null)
            {
                _rzCtlMW = new RzCtlMW.RzCtl_ManagedWrapper(
                        (UInt16)device.Vendor_ID,
                        (UInt16)device.Product_ID,
                        (UInt64)device.Handle,
                        Constants.IXTELIN_BIN + "\\Devices\\Mw\\");

                if (!_rzCtlMW.Initialise())
                {
                    _logger.Error(string.Format("Initialise failed for managed wrapper: {0}", device));
                    // Released and cleared so a later call can try again.
                    _rzCtlMW.Dispose();
                    _rzCtlMW = null;
                    return false;
                }

                _logger.Info(string.Format("Initialise success for managed wrapper: {0}", device));
            }
            return (_rzCtlMW != null);
        }

        protected void DeinitMwWrapper(Device device)
        {
            if (_rzCtlMW == null)
            {
                return;
            }

            // Only the wrapper whose product id and handle match this device is disposed; a call
            // for another device leaves it in place.
            if (device.Product_ID == _rzCtlMW.PID && device.Handle == (long)_rzCtlMW.Handle)
            {
                _logger.Info(string.Format("Disposing of the MW Wrapper instance for: {0}", device));
                _rzCtlMW.Dispose();
                _rzCtlMW = null;
            }
        }
    }
}
