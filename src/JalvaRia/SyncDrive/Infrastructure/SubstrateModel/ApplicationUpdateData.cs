/*
 * Holds the details of one application update as plain settable properties, each backed by its own
 * private field, with a constructor that fills in empty or default starting values.
 */
using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    public class ApplicationUpdateData
    {
        private string locationondisk;
        private UpdateType type;
        private string url;
        private string version;
        /// <summary>
        /// The constructor never sets this, so it reads as null until a caller assigns it.
        /// </summary>
        private string description;
        private bool initialUpdate;

        public string LocationOnDisk
        {
            get { return this.locationondisk; }
            set { this.locationondisk = value; }
        }

        public UpdateType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        public string URL
        {
            get { return this.url; }
            set { this.url = value; }
        }

        public string Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public bool InitialUpdate
        {
            get { return this.initialUpdate; }
            set { this.initialUpdate = value; }
        }

        /// <summary>
        /// Starts each instance with empty strings, an Undef type and InitialUpdate set to true, so
        /// an update counts as initial unless cleared.
        /// </summary>
        public ApplicationUpdateData() {
            this.LocationOnDisk = "";
            this.Type = UpdateType.Undef;
            this.URL = "";
            this.Version = "";
            this.InitialUpdate = true;
        }
    }
}
