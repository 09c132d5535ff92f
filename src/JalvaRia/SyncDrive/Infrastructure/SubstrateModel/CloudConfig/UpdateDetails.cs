/*
 * A serializable ConfigItem subclass that carries four string values describing an update.
 */
using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
 
    [Serializable]
    public class UpdateDetails:ConfigItem
    {
        public string Version { get; set; }
        public string UpdateLocation { get; set; }
        /// <summary>
        /// Held as text rather than bool, so any yes/no reading requires parsing.
        /// </summary>
        public string Mandatory { get; set; }
        public string Description { get; set; }

    }
}
