/*
 * Holds one carrier's configuration values as plain strings: name, OpCo, country, MCC, service and
 * several URLs. There is no validation or logic. Each public property reads and writes its own
 * private field directly, so values pass through unchanged, including null and empty strings.
 */
using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    /// <summary>
    /// Runtime serialization of a [Serializable] type records the private field names, so renaming
    /// a field changes the serialized form.
    /// </summary>
    [Serializable]
    public class CarrierDetails
    {
        /// <summary>
        /// Each field is null until its setter runs, and nothing checks format, so MCC and the URLs
        /// may hold any text.
        /// </summary>
        private string _name;
        private string _opco;
        private string _country;
        private string _mcc;
        private string _registrationURL;
        private string _browseRegistration;
        private string _service;
        private string _serviceURL;
        private string _helpURL;
        private string _tandcURL;

        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }
        public string OpCo
        {
            get { return this._opco; }
            set { this._opco = value; }
        }
        /// <summary>
        /// These lower-case property names are public members, so renaming them affects every
        /// caller and any serializer that works by name.
        /// </summary>
        public string country
        {
            get { return this._country; }
            set { this._country = value; }
        }
        public string MCC
        {
            get { return this._mcc; }
            set { this._mcc = value; }
        }
        public string registrationURL
        {
            get { return this._registrationURL; }
            set { this._registrationURL = value; }
        }
        public string browseRegistration
        {
            get { return this._browseRegistration; }
            set { this._browseRegistration = value; }
        }
        public string service
        {
            get { return this._service; }
            set { this._service = value; }
        }
        public string serviceURL
        {
            get { return this._serviceURL; }
            set { this._serviceURL = value; }
        }
        public string helpURL
        {
            get { return this._helpURL; }
            set { this._helpURL = value; }
        }
        /// <summary>
        /// Like the others, an unset value returns null rather than an empty string.
        /// </summary>
        public string tandcURL
        {
            get { return this._tandcURL; }
            set { this._tandcURL = value; }
        }
    }
}
