// Stand-in for the host's configurator base class (Common.Configurator.BaseConfigurator):
// it keeps the feature list and device instance a configurator fills, and yields the
// connected devices that match that instance.
using System;
using System.Collections.Generic;
using System.Linq;
using Common.DeviceDetection;
using Common.Internal;
using Contract.Common;

namespace Common.Configurator
{
    public abstract class BaseConfigurator
    {
        protected readonly ITextLogger _logger;
        private readonly IThreadSafeList<ConnectedDevice> _connectedDevices;

        protected BaseConfigurator(ITextLogger logger, IThreadSafeList<ConnectedDevice> connectedDevices)
        {
            _logger = logger;
            _connectedDevices = connectedDevices;
        }

        public List<Guid> Features { get; } = new List<Guid>();

        public IDeviceInstance DeviceInstance { get; protected set; }

        /// <summary>The connected devices whose vendor and product ids match DeviceInstance.</summary>
        public IEnumerable<Device> Devices
        {
            get
            {
                return _connectedDevices
                    .Where(c => DeviceInstance != null && c.Device.Vendor_ID == DeviceInstance.Vendor_ID && c.Device.Product_ID == DeviceInstance.Product_ID)
                    .Select(c => c.Device)
                    .ToList();
            }
        }

        public abstract bool DoCommand<TFeature, TResult>(IConfiguratorCommand<TFeature, TResult> command);
    }
}
