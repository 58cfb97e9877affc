/*
 * Maps one character of a device's SKU string to the refresh rates, in Hz, offered in two GPU
 * modes, returned under the keys "Hybrid" and "Discrete".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Internal;
using Contract.Common;
using Contract.Feature.Mode;

namespace Configurator.Charlotte7
{
    public class Charlotte7GPURefreshRate
    {
        protected readonly ITextLogger _logger;
        /// <summary>
        /// Zero-based index, so a SKU needs at least 12 characters for this position to exist.
        /// </summary>
        private readonly int SKUID_INDICATOR_INDEX = 11;

        public Charlotte7GPURefreshRate(ITextLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns null when the SKU is null, empty or 11 characters or fewer; otherwise always
        /// returns both keys. Example: a SKU whose character at index 11 is 'c' is upper-cased to
        /// 'C' and gives [60, 360] for both modes.
        /// </summary>
        public Dictionary<string, List<uint>> GetGPURefreshRates(Device device)
        {
            Dictionary<string, List<uint>> refreshRateList = new Dictionary<string, List<uint>>();
            List<uint> hybridList = new List<uint>();
            List<uint> discreteList = new List<uint>();

            // validate the device
            if (string.IsNullOrEmpty(device.SKU_ID) || device.SKU_ID.Count() <= SKUID_INDICATOR_INDEX)
            {
                return null;
            }

            // retrieving refresh rate lists from the hid sku
            switch (device.SKU_ID.ToUpper()[SKUID_INDICATOR_INDEX])
            {
                // 'A' and 'L' produce identical lists; in every listed case the hybrid and
                // discrete lists hold the same values.
                case 'A':
                    hybridList.Add(60u);
                    hybridList.Add(165u);
                    discreteList.Add(60u);
                    discreteList.Add(165u);
                    break;
                case 'C':
                    hybridList.Add(60u);
                    hybridList.Add(360u);
                    discreteList.Add(60u);
                    discreteList.Add(360u);
                    break;
                case 'D':
                    hybridList.Add(60u);
                    hybridList.Add(240u);
                    discreteList.Add(60u);
                    discreteList.Add(240u);
                    break;
                case 'L':
                    hybridList.Add(60u);
                    hybridList.Add(165u);
                    discreteList.Add(60u);
                    discreteList.Add(165u);
                    break;
                // Any other character, digits included, leaves only 60 Hz in each list.
                default:
                    hybridList.Add(60u);
                    discreteList.Add(60u);
                    break;
            }

            // logging the output
            hybridList.ForEach(i => { _logger.Info("hybridList returns {0}\t", i); });
            discreteList.ForEach(i => { _logger.Info("discreteList returns {0}\t", i); });

            // Callers must look up exactly these key strings; Add would throw on a duplicate key,
            // but each key is added once.
            refreshRateList.Add("Hybrid", hybridList);
            refreshRateList.Add("Discrete", discreteList);

            return refreshRateList;
        }
    }
}
