using System;
using System.Collections.Generic;
using System.Xml;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    [Serializable]
    public abstract class ConfigItem
    {
        protected ConfigItem()
        {
        }


        // a "raw" version of the data
        public Dictionary<string, object> Raw
        {
            get
            {
                return _data;
            }
        }

        // actual storage 
        protected Dictionary<string, object> _data = new Dictionary<string, object>();
    }

    public class Config : ConfigItem
    {
        public Config(ref XmlDocument doc)
        {
            XmlNodeList nodes = doc.SelectNodes("/" + SNCConfig.CONFIG_NAME + "/*");
            if (nodes != null)
            {
                Parse(nodes);
            }
        }

        public Config(XmlNodeList nodes)
        {
            Parse(nodes);
        }


        private void Parse(XmlNodeList nodes)
        {
            // convert our config data into a managable list of strings
            foreach (XmlNode x in nodes)
            {
                // Comments and text between nested elements hold no setting.
                if (x.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                // An element whose first child is not text becomes a nested Config. Mixed content
                // is therefore treated as nested if it starts with an element.
                if (x.HasChildNodes && x.FirstChild.NodeType != XmlNodeType.Text)
                {
                    // Dictionary.Add throws on a repeated element name at the same level, so
                    // sibling names must be unique.
                    _data.Add(x.Name, new Config(x.ChildNodes));
                }
                else
                {
                    // An empty element has no first child and gives an empty string.
                    _data.Add(x.Name, x.HasChildNodes ? x.FirstChild.Value.ToString() : "");
                }
            }
        }
    }
}
