/*
 * Wraps a deserialized sncConfig and exposes its string fields as typed values. The conversions
 * run on every property read, not at construction.
 */
using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate
{
    class sncConfigData
    {
        private sncConfig _rawData;

        public sncConfigData(sncConfig data)
        {
            _rawData = data;
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for a null version and throws FormatException for non-numeric
        /// text.
        /// </summary>
        public int Version
        {
            get
            {
                return Convert.ToInt32(_rawData.version);
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts only "True" or "False" in any case, returns false for null,
        /// and throws on text such as "1".
        /// </summary>
        public bool Roaming
        {
            get
            {
                return Convert.ToBoolean(_rawData.roaming);
            }
        }

        public string CarriersFile
        {
            get
            {
                return _rawData.carriers;
            }
        }

        public string ConfigFile
        {
            get
            {
                return _rawData.config;
            }
        }

        public string ApplicationUpdateFile
        {
            get
            {
                return _rawData.appupdate;
            }
        }
    }
}
