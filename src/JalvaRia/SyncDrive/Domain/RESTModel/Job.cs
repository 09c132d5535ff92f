/*
 * XmlSerializer maps a namespaced "job" XML element onto this object's link, uid and status.
 */
using System.Xml.Serialization;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    [XmlRoot("job", Namespace = "http://dv.jalvaria.com/ns/1.0")] 
    public class Job
    {
        /// <summary>
        /// An unnamed XmlElement takes the property name, so renaming a property changes the XML.
        /// </summary>
        [XmlElement] 
        public MiniLink link { get; set;}
        [XmlElement]
        public string uid { get; set;}
        [XmlElement]
        public string status { get; set;}
    }
}
