/*
 * StringTable parses a localisation XML document with a SyncDrive root into publishers, their
 * environments and OPCOs, and the languages those OPCOs list, each holding named String entries.
 * LoadXML(string, bool) stores the document that SetPublisher and LoadAllLanguages query later. It
 * reads the version and schema attributes, loads the fixed reference language and all publishers,
 * then loads either every language (dev mode) or the publisher named by the calling assembly's
 * AssemblyPublisherRootAttribute. Every loading path goes through LoadLanguage, which reuses a
 * language already in Languages instead of parsing it again. Once CurrentLanguage is set, the
 * indexer looks strings up in it; Save writes Languages back out as XML, and Load(fileName)
 * replaces them from a file whose version and schema match.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Linq;

namespace JalvaRia.Common.Localisation
{
    public class StringTable
    {
        public const string _LanguageIdentifier = "{3B885327-4AD6-4FFB-9EB2-4DD702C89E83}";
        /// <summary>
        /// Values of a String element's trans attribute; Language.Translated counts only entries
        /// equal to STATE_TRANSLATED.
        /// </summary>
        public static string STATE_TRANSLATED = "true";
        public static string STATE_UNTRANSLATED = "false";
        public static string STATE_CHANGED = "changed";

        /// <summary>
        /// Thrown by the indexer when ThrowWhenNotFound is true: the two-argument form for a
        /// missing key, the parameterless form when no language has been selected.
        /// </summary>
        public class StringTableException : Exception
        {
            public StringTableException(string lang, string key) : base( "The key " + key + " for language " +lang+" cannot be found")
            {
            }

            public StringTableException() : base("The language cannot be set")
            {
            }
        }
        /// <summary>
        /// Thrown by Load(fileName) when a file's version or schema differs from the loaded
        /// document; Type says which check failed and Value holds the file's value.
        /// </summary>
        public class StringTableImportException : Exception
        {
            public enum Of { InvalidStringTableVersion = 0, InvalidXMLSchema = 1 };

            public Of Type
            {
                get;
                private set;
            }

            public string Value
            {
                get;
                private set;
            }

            public StringTableImportException(Of type, string value)
            {
                Type = type;
                Value = value;
            }
        }

        /// <summary>
        /// The document kept from LoadXML(string, bool); SetPublisher and LoadAllLanguages query it
        /// later.
        /// </summary>
        private XmlDocument _doc = null;
        private Publisher _publisher = null;
        private OpCo _opcoReference = null;
        /// <summary>
        /// Parsed by LoadReferenceLanguage but never added to Languages.
        /// </summary>
        private Language _langReference = null;
        /// <summary>
        /// Stays null until CurrentLanguage is assigned a name that exists in Languages.
        /// </summary>
        private Language currentLanguage = null;
        private List<OpCo> OPCOs;
        
        public Language ReferenceLanguage
        { get { return _langReference; } }

        public Dictionary<string, Language> Languages { get; private set; }
        public Dictionary<string, Publisher> Publishers { get; private set; }

        public Language ActualLanguage { get { return currentLanguage; } }
        public Dictionary<string, StringDetail> Entries { get { return currentLanguage.Entries; } }
        
        /// <summary>
        /// The setter ignores a name that is not in Languages, so the previously selected language
        /// stays in use.
        /// </summary>
        public string CurrentLanguage { 
            get { return currentLanguage.Name; } 
            set
            {
                if (Languages.ContainsKey(value))
                {
                    currentLanguage = Languages[value];
                }
            }
        }

        /// <summary>
        /// Set to true in the constructor; when false, the indexer returns null for a missing key
        /// or an unselected language instead of throwing.
        /// </summary>
        public bool ThrowWhenNotFound { get; set; }
        public StringTable()
        {
            ThrowWhenNotFound = true;
        }

        public Publisher ThePublisher
        { get { return _publisher; } }

        public List<OpCo> OPCos { get { return OPCOs;  } }

        public string ApplicationVersion { get; private set; }
        public string XMLSchema { get; private set; }

        /// <summary>
        /// Both ref string parameters are outputs only, read from the version and schema attributes
        /// of the root SyncDrive element; a missing root or attribute ends in a
        /// NullReferenceException.
        /// </summary>
        private void RetrieveVersionAndSchema(ref XmlDocument doc, ref string version, ref string schema)
        {
            XmlNode node = doc.SelectSingleNode("/SyncDrive");
            version = node.Attributes["version"].InnerText;
            schema = node.Attributes["schema"].InnerText;
        }

        public void LoadXML(string xml, bool indevmode)
        {
            _doc = new XmlDocument();
            // With no resolver, parsing does not fetch external DTDs or entities.
            _doc.XmlResolver = null;
            _doc.LoadXml(xml);

            // The collections must exist before LoadReferenceLanguage runs, because LoadLanguage
            // checks Languages.ContainsKey.
            Languages = new Dictionary<string, Language>();
            OPCOs = new List<OpCo>();
            Publishers = new Dictionary<string, Publisher>();

            //read version
            string ver = null;
            string sch = null;
            RetrieveVersionAndSchema(ref _doc, ref ver, ref sch);
            ApplicationVersion = ver;
            XMLSchema = sch;

            // The reference language is loaded first, so a document without the JalvaRia
            // publisher, its Ireland OPCO or language 1_IE_EN fails before anything else is read.
            LoadReferenceLanguage(ref _doc);
            LoadPublishers(ref _doc);
            //now load the strings
            if (indevmode)
            {
                LoadAll(ref _doc);
            }
            else
            {
                // GetCallingAssembly is the assembly whose code called LoadXML; if it has no
                // AssemblyPublisherRootAttribute, only the languages that LoadPublishers has
                // already loaded are available.
                var attrs = Assembly.GetCallingAssembly().GetCustomAttributes(typeof(AssemblyPublisherRootAttribute), false);
                if (attrs.Length > 0)
                    Load(ref _doc, ((AssemblyPublisherRootAttribute)attrs[0]).Root);
            }
        }


        /// <summary>
        /// Resets OPCOs and Languages but leaves Publishers, the reference language and the stored
        /// document unchanged. ApplicationVersion and XMLSchema are read, so that a later
        /// Load(fileName) can check a language file against them.
        /// </summary>
        public void LoadXML(string xml, string company)
        {
            OPCOs = new List<OpCo>();
            Languages = new Dictionary<string, Language>();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            string ver = null;
            string sch = null;
            RetrieveVersionAndSchema(ref doc, ref ver, ref sch);
            ApplicationVersion = ver;
            XMLSchema = sch;
            // Load builds a new _publisher from this document and fills the fresh OPCOs and
            // Languages.
            Load(ref doc, company);
        }

        private void LoadPublishers(ref XmlDocument doc)
        {
            // Each Publisher element needs an Environments child and the id, name, product,
            // installer and preferredDriveLetter attributes; otherwise a NullReferenceException is
            // thrown.
            XmlNodeList pubnodes = doc.SelectNodes("/SyncDrive/Publishers/Publisher");

            foreach (XmlNode pubnode in pubnodes)
            {
                if (pubnode == null)
                {
                    throw new Exception("Cannot find publisher for " + pubnode);
                }

                Dictionary<string, Publisher.Environment> environments = new Dictionary<string, Publisher.Environment>();
                XmlNode envnode = pubnode.SelectSingleNode("Environments");
                XmlNodeList evnnodes = envnode.SelectNodes("Environment");

                foreach (XmlNode node in evnnodes)
                {
                    Publisher.Environment env = new Publisher.Environment(node.Attributes["name"].InnerText, node.Attributes["sncConfig"].InnerText, node.Attributes["clientIdentifier"].InnerText);
                    // Environment names must be unique within a publisher, because Dictionary.Add
                    // throws on a duplicate.
                    environments.Add(env.Name, env);
                }


                string id = pubnode.Attributes["id"].InnerText;
                string name = pubnode.Attributes["name"].InnerText;
                string product = pubnode.Attributes["product"].InnerText;
                string installer = pubnode.Attributes["installer"].InnerText;
                string driveletter = pubnode.Attributes["preferredDriveLetter"].InnerText;
                // Unlike Load, each publisher here gets its own OPCO list, which the loop below
                // fills.
                Publisher p = new Publisher(id, name, product, installer, driveletter, environments, new List<OpCo>());

                XmlNodeList langnodes = pubnode.SelectNodes("OPCO");
                foreach (XmlNode node in langnodes)
                {
                    OpCo o = new OpCo(0, node.Attributes["name"].InnerText, node.Attributes["id"].InnerText, node.Attributes["altprodname"] != null ? node.Attributes["altprodname"].InnerText : "", node.Attributes["released"] != null ? node.Attributes["released"].InnerText : "");

                    //load up explicit languages
                    XmlNodeList dependencies = node.SelectNodes("Language");
                    foreach (XmlNode dep in dependencies)
                    {
                        var nameLanguage = dep.Attributes["name"].InnerText;
                        // A language listed by several OPCOs is parsed once; for example, if OPCO
                        // A and then B both list X, Languages["X"].OpCo stays A's name.
                        Language lang = LoadLanguage(ref doc, "/SyncDrive", nameLanguage, o.Name);
                        if (!Languages.ContainsKey(nameLanguage))
                        {
                            Languages.Add(nameLanguage, lang);
                        }
                        o.Languages.Add(nameLanguage);
                    }
                    p.OPCOs.Add(o);
                }
                // Publishers are keyed by name, so two publishers with the same name throw an
                // ArgumentException.
                Publishers.Add(p.Name, p);
            }
        }

        internal void LoadReferenceLanguage(ref XmlDocument doc)
        {
            // The reference OPCO is found by fixed publisher and OPCO names, not by any attribute
            // or flag.
            XmlNode node = doc.SelectSingleNode("/SyncDrive/Publishers/Publisher[@name='JalvaRia']/OPCO[@name='JalvaRia (Ireland)']");
            
            if (node == null)
            {
                throw new Exception("Cannot find publisher for JalvaRia");
            }
            
            _opcoReference = new OpCo(0, node.Attributes["name"].InnerText, node.Attributes["id"].InnerText, node.Attributes["altprodname"] != null ? node.Attributes["altprodname"].InnerText : "", node.Attributes["released"] != null ? node.Attributes["released"].InnerText : "");
      

            // Only 1_IE_EN under that OPCO is taken as the reference language.
            XmlNode langnode = node.SelectSingleNode("Language[@name='1_IE_EN']");

            if (langnode == null)
            {
                throw new Exception("Cannot find reference language");
            }

            var nameLanguage = langnode.Attributes["name"].InnerText;
            // Because _langReference is kept out of Languages, a publisher that lists 1_IE_EN gets
            // its own separately parsed Language object.
            _langReference = LoadLanguage(ref doc, "/SyncDrive", nameLanguage, _opcoReference.Name);
            _opcoReference.Languages.Add(nameLanguage);

        }

        /// <summary>
        /// Needs LoadXML(string, bool) to have filled Publishers and _doc; an unknown name throws
        /// KeyNotFoundException at the lookup.
        /// </summary>
        public void SetPublisher(string name)
        {
            _publisher = Publishers[name];

            //load the languages
            XmlNode node = _doc.SelectSingleNode("/SyncDrive/Publishers/Publisher[@name='" + name + "']");
            XmlNodeList langnodes = node.SelectNodes("OPCO");
            foreach (XmlNode n in langnodes)
            {
                OpCo opco = new OpCo(0, n.Attributes["name"].InnerText, n.Attributes["id"].InnerText, n.Attributes["altprodname"] != null ? n.Attributes["altprodname"].InnerText : "", n.Attributes["released"] != null ? n.Attributes["released"].InnerText : "");

                //load up explicit languages
                XmlNodeList dependencies = n.SelectNodes("Language");
                foreach (XmlNode dep in dependencies)
                {
                    var nameLanguage = dep.Attributes["name"].InnerText;
                    Language lang = LoadLanguage(ref _doc, "/SyncDrive", nameLanguage, opco.Name);
                    if (!Languages.ContainsKey(nameLanguage))
                    {
                        Languages.Add(nameLanguage, lang);
                    }
                    opco.Languages.Add(nameLanguage);
                }
                // OPCOs are added to the existing list, not a new one, so the list keeps whatever
                // it already held.
                OPCOs.Add(opco);
            }
        }

        /// <summary>
        /// LoadAllLanguages reads _doc, which LoadXML has just set to the same document.
        /// </summary>
        private void LoadAll(ref XmlDocument doc)
        {
           //Load language
           LoadAllLanguages();
        }

        //load the publisher
        internal void Load(ref XmlDocument doc, string publisher)
        {
            // Throws when no Publisher element has this name; Environments and the five publisher
            // attributes are then required, as in LoadPublishers.
            XmlNode node = doc.SelectSingleNode("/SyncDrive/Publishers/Publisher[@name='" + publisher + "']");
            if (node == null)
            {
                throw new Exception("Cannot find publisher for " + publisher);
            }

            //load the evironments - better doing it on the fly as the client needs them to cahcnge during test / debug
            Dictionary<string, Publisher.Environment> environments = new Dictionary<string, Publisher.Environment>();
            XmlNode envnode = node.SelectSingleNode("Environments");
            XmlNodeList evnnodes = envnode.SelectNodes("Environment");

            foreach (XmlNode n in evnnodes)
            {
                Publisher.Environment env = new Publisher.Environment(n.Attributes["name"].InnerText, n.Attributes["sncConfig"].InnerText, n.Attributes["clientIdentifier"].InnerText);
                environments.Add(env.Name, env);
            }

            string id = node.Attributes["id"].InnerText;
            string name = node.Attributes["name"].InnerText;
            string product = node.Attributes["product"].InnerText;
            string installer = node.Attributes["installer"].InnerText;
            string driveletter = node.Attributes["preferredDriveLetter"].InnerText;
            //create local object
            _publisher = new Publisher(id, name, product, installer, driveletter, environments, null);

            //load the languages
            XmlNodeList langnodes = node.SelectNodes("OPCO");
            foreach (XmlNode n in langnodes)
            {
                OpCo opco = new OpCo(0, n.Attributes["name"].InnerText, n.Attributes["id"].InnerText, n.Attributes["altprodname"] != null ? n.Attributes["altprodname"].InnerText : "", n.Attributes["released"] != null ? n.Attributes["released"].InnerText : "");

                //load up explicit languages
                XmlNodeList dependencies = n.SelectNodes("Language");
                foreach (XmlNode dep in dependencies)
                {
                    var nameLanguage = dep.Attributes["name"].InnerText;
                    Language lang = LoadLanguage(ref doc, "/SyncDrive", nameLanguage, opco.Name);
                    if (!Languages.ContainsKey(nameLanguage))
                    {
                        Languages.Add(nameLanguage, lang);
                    }
                    opco.Languages.Add(nameLanguage);
                }
                OPCOs.Add(opco);
            }
        }

        internal void LoadAllLanguages()
        {
            // Loads every Language element under /SyncDrive/Languages whether or not an OPCO lists
            // it; a document without that element causes a NullReferenceException.
            XmlNode node = _doc.SelectSingleNode("/SyncDrive/Languages");
            XmlNodeList langnodes = node.SelectNodes("Language");
            foreach (XmlNode n in langnodes)
            {
                var nameLanguage = n.Attributes["name"].InnerText;
                // Languages parsed here for the first time get the OPCO label "Test".
                Language lang = LoadLanguage(ref _doc, "/SyncDrive", nameLanguage, "Test");
                if (!Languages.ContainsKey(nameLanguage))
                {
                    Languages.Add(nameLanguage, lang);
                }
            }
        }

        /// <summary>
        /// The shared parser: returns the Languages entry when the name is already present,
        /// otherwise parses the named Language element; it never adds the result to Languages, so
        /// callers must do that.
        /// </summary>
        internal Language LoadLanguage(ref XmlDocument doc, string rootNode, string nameLanguage, string opcoName)
        {
            Language lang = null;
            if (!Languages.ContainsKey(nameLanguage))
            {
                //unique language we need to load it
                XmlNode langnode = doc.SelectSingleNode(rootNode + "/Languages/Language[@name='" + nameLanguage + "']");
                if (langnode == null)
                {
                    throw new Exception("Cannot find language for " + nameLanguage);
                }

                string caption = langnode.Attributes["caption"].InnerText;
                string nsicode = langnode.Attributes["nsicode"].InnerText;
                string culture = langnode.Attributes["culture"].InnerText;
                string isocode = langnode.Attributes["iso639code"].InnerText; ;
                string reference = "";
                // reference is optional: a missing attribute makes the indexer return null, and
                // the NullReferenceException is caught to leave an empty string; the other four
                // attributes are required.
                try { reference = langnode.Attributes["reference"].InnerText; } catch (NullReferenceException) { reference = ""; }

                Dictionary<string, StringDetail> entries = new Dictionary<string, StringDetail>();

                XmlNodeList stringnodes = langnode.SelectNodes("String");
                foreach (XmlNode n in stringnodes)
                {
                    StringDetail det = new StringDetail();
                    det.Name = n.Attributes["name"].InnerText;
                    det.Translated = n.Attributes["trans"].InnerText;
                    det.Value = n.InnerText;
                    // String names must be unique within a language, because Dictionary.Add throws
                    // ArgumentException on a duplicate.
                    entries.Add(det.Name, det);
                }
                // The Language constructor copies every StringDetail into its own dictionary.
                lang = new Language(nameLanguage, caption, culture, reference, nsicode, isocode, entries);
                // The label is set only when a language is first parsed, never when an existing
                // one is reused.
                lang.OpCo = opcoName;
            }
            else
            {
                lang = Languages[nameLanguage];
            }
            return lang;
        }



        /// <summary>
        /// Looks up key only in the selected language; with ThrowWhenNotFound false, a null result
        /// means either no language is selected or the key is missing.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string result = null;
                if (currentLanguage == null)
                {
                    if (ThrowWhenNotFound)
                    {
                        throw new StringTableException();
                    }
                }
                else
                {
                    StringDetail det = null;
                    if (!currentLanguage.Entries.TryGetValue(key, out det))
                    {
                        if (ThrowWhenNotFound)
                        {
                            // The message names the language as caption-name, for example
                            // "English-1_IE_EN".
                            throw new StringTableException(currentLanguage.Caption + "-"+ currentLanguage.Name, key);
                        }
                    }
                    else
                    {
                        result = det.Value;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Removes the key from every loaded language; a language without it is left unchanged,
        /// because Dictionary.Remove just returns false.
        /// </summary>
        public void DeleteAllInstancesOfString(string stringID)
        {
            var l = Languages.GetEnumerator();
            while (l.MoveNext())
            {
                l.Current.Value.Entries.Remove(stringID);
            }
        }



        /// <summary>
        /// Appends one Languages element, with a Language child for each entry in Languages, under
        /// the document's first child node, so the caller's document must already have that node.
        /// </summary>
        public void Save(ref XmlDocument doc)
        {
            //Insert the languages section
            XmlNode languages = doc.CreateNode(XmlNodeType.Element, "Languages", doc.NamespaceURI);
            var langenumerator = Languages.GetEnumerator();
            {
                while (langenumerator.MoveNext())
                {
                    XmlNode node = doc.CreateNode(XmlNodeType.Element, "Language", doc.NamespaceURI);
                    ApplyLanguages(ref doc, node, langenumerator.Current.Value);
                    languages.AppendChild(node);
                }
            }
            doc.FirstChild.AppendChild(languages);
        }

        /// <summary>
        /// Writes the same attribute names that LoadLanguage reads, so Load(fileName) can parse the
        /// output once the root carries matching version and schema attributes.
        /// </summary>
        internal void ApplyLanguages(ref XmlDocument doc, XmlNode parent, Language language)
        {
            XmlAttribute att = doc.CreateAttribute("name");
            att.Value = language.Name;
            parent.Attributes.Append(att);

            att = doc.CreateAttribute("caption");
            att.Value = language.Caption;
            parent.Attributes.Append(att);

            att = doc.CreateAttribute("reference");
            att.Value = language.Reference;
            parent.Attributes.Append(att);

            att = doc.CreateAttribute("culture");
            att.Value = language.Culture;
            parent.Attributes.Append(att);

            att = doc.CreateAttribute("iso639code");
            att.Value = language.IsoCode;
            parent.Attributes.Append(att);

            att = doc.CreateAttribute("nsicode");
            att.Value = language.NSICode;
            parent.Attributes.Append(att);
           
            // Entries are ordered by StringDetail.Name before writing; Context and Modified are
            // not written.
            Dictionary<string, StringDetail> sortedentries = language.Entries.OrderBy(entry => entry.Value.Name).ToDictionary(pair => pair.Key, pair => pair.Value); //sort just for creation
            var entrenumerator = sortedentries.GetEnumerator();
            {
                while (entrenumerator.MoveNext())
                {
                    XmlNode entry = doc.CreateNode(XmlNodeType.Element, "String", doc.NamespaceURI);  
                    att = doc.CreateAttribute("name");
                    // The written name is the dictionary key, which matches StringDetail.Name for
                    // entries loaded by LoadLanguage.
                    att.Value =  entrenumerator.Current.Key;
                    entry.Attributes.Append(att);

                    att = doc.CreateAttribute("trans");
                    att.Value = entrenumerator.Current.Value.Translated;
                    entry.Attributes.Append(att);
                    entry.InnerText = entrenumerator.Current.Value.Value;
                    parent.AppendChild(entry);
                }
            }
        }
        /// <summary>
        /// A LoadXML must run first so that ApplicationVersion and XMLSchema are set; otherwise
        /// CompareTo is called on null. Languages is cleared once the file has parsed and passed
        /// those checks, so every language here is parsed from the file and labelled with an
        /// empty OpCo.
        /// </summary>
        public void Load(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);

            //read version
            string ver = null;
            string sch = null;
            RetrieveVersionAndSchema(ref doc, ref ver, ref sch);

            // Uses string.CompareTo, so any difference in the version text, even "1.0" against
            // "1.00", raises the import exception.
            if (0 != ApplicationVersion.CompareTo(ver))
            {
                throw new StringTableImportException(StringTableImportException.Of.InvalidStringTableVersion, ver);
            }

            if (0 != XMLSchema.CompareTo(sch))
            {
                throw new StringTableImportException(StringTableImportException.Of.InvalidXMLSchema, sch);
            }

            //read the languages section
            Languages = new Dictionary<string, Language>();
            XmlNodeList langnodes = doc.SelectNodes("/SyncDrive/Languages/Language");
            foreach (XmlNode n in langnodes)
            {
                var nameLanguage = n.Attributes["name"].InnerText;                
                // The fresh Languages dictionary means LoadLanguage always parses here; a language
                // name repeated in the file throws ArgumentException.
                Languages.Add(nameLanguage, LoadLanguage(ref doc, "/SyncDrive", nameLanguage,""));
            }
        }

        /// <summary>
        /// Returns the language at a zero-based position in the dictionary's enumeration order; a
        /// negative index or one past the end returns null.
        /// </summary>
        public Language LanguageByIndex(int index)
        {
            var ltref = Languages.GetEnumerator();
            int n = 0;
            while (ltref.MoveNext())
            {
                // n is compared before it is incremented, so index 0 matches the first language
                // and index 2 the third.
                if (n++ == index)
                {
                    return ltref.Current.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first language, in enumeration order, whose Reference equals name; an empty
        /// or null name never matches, because languages with an empty Reference are skipped.
        /// </summary>
        public Language FindLanguageReference(string name)
        {
            var ltref = Languages.GetEnumerator();
           
            while (ltref.MoveNext())
            {
                if (!string.IsNullOrEmpty(ltref.Current.Value.Reference) && ltref.Current.Value.Reference == name)
                {
                    return ltref.Current.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// The parameterless constructor gives empty strings and empty collections; the other keeps
        /// the collections it is passed, including a null OPCO list.
        /// </summary>
        public class Publisher
        {
            public Publisher()
            {
                Id = "";
                Name = "";
                Product = "";
                Installer = "";
                DriveLetter = "";
                Environments = new Dictionary<string, Environment>();
                OPCOs = new List<OpCo>();

            }
            public Publisher(string id, string name, string product, string installer, string driveletter, Dictionary<string, Environment> environments, List<OpCo> opcos)
            {
                Id = id;
                Name = name;
                Product = product;
                Installer = installer;
                DriveLetter = driveletter;
                Environments = environments;
                OPCOs = opcos;
            }
            public string Id { get; private set; }
            public string Name { get; private set; }
            public string Product { get; private set; }
            public string Installer { get; private set; }
            public string DriveLetter { get; private set; }
            public Dictionary<string, Environment> Environments { get; private set; }
            public List<OpCo> OPCOs { get; set; }

            /// <summary>
            /// One deployment target of a publisher, built from an Environment element's name,
            /// sncConfig and clientIdentifier attributes.
            /// </summary>
            public class Environment
            {
                public Environment(string name, string sncconfigurl, string clientidentifier)
                {
                    Name = name;
                    SNCConfigURL = sncconfigurl;
                    clientIdentifier = clientidentifier;
                }
                public string Name { get; private set; }
                public string SNCConfigURL { get; private set; }
                public string clientIdentifier { get; private set; }
            }
        }

        /// <summary>
        /// Languages holds language names, which are keys into the table's Languages dictionary;
        /// every OpCo built in StringTable gets Rank 0.
        /// </summary>
        public class OpCo
        {
            public int Rank { get; private set; }
            public string Id { get; private set; }
            public string Name { get; private set; }
            public List<string> Languages { get; set; }
            public string AlternateProductName { get; private set; }
            public bool Released { get; private set; }

            public OpCo(int rank, string name, string id, string alternateProductName, string released)
            {
                Rank = rank;
                Id = id;
                Name = name;
                AlternateProductName = alternateProductName;
                bool rel = false;
                // bool.TryParse ignores case, so "true" or "True" gives true, while an empty
                // string or any other text leaves Released false.
                bool.TryParse(released, out rel);
                Released = rel;
                Languages = new List<string>();
            }
        }

        public class Language
        {
            public string OpCo { get; set; }
            public string Name { get; private set; }
            public string Caption { get; set; }
            public string Reference { get; set; }
            public string NSICode { get; set; }
            public string Culture { get; set; }
            public string IsoCode { get; set; }
            public Dictionary<string, StringDetail> Entries { get; private set; }
            public bool IsDefault { get; set; }



            /// <summary>
            /// Each entry is copied into a new StringDetail, so later changes to the passed
            /// dictionary do not reach this language; Modified is not copied and starts false.
            /// </summary>
            public Language(string name, string caption, string culture, string reference, string nsiCode,string isoCode, Dictionary<string, StringDetail> entries)
            {
                Caption = caption;
                Name = name;
                Culture = culture;
                NSICode = nsiCode;
                IsoCode = isoCode;
                Reference = reference;
                Entries = new Dictionary<string, StringDetail>();
                var entenumerator = entries.GetEnumerator();
                while (entenumerator.MoveNext())
                {
                    Entries.Add(entenumerator.Current.Key, new StringDetail(entenumerator.Current.Value.Name, entenumerator.Current.Value.Value, entenumerator.Current.Value.Translated,entenumerator.Current.Value.Context));
                }
                IsDefault = false;
            }

            /// <summary>
            /// Writes the literal "true" or "false", the same text as STATE_TRANSLATED and
            /// STATE_UNTRANSLATED by default.
            /// </summary>
            public void SetAllTranslated(bool translated)
            {
                var entenumerator = this.Entries.GetEnumerator();
                while (entenumerator.MoveNext())
                {
                    entenumerator.Current.Value.Translated = translated ? "true" : "false";
                }
            }

            /// <summary>
            /// Counts entries whose trans text equals STATE_TRANSLATED; entries marked "false" or
            /// "changed" are not counted.
            /// </summary>
            public int Translated
            {
                get
                {
                    int tr = 0;
                    var entenumerator = this.Entries.GetEnumerator();
                    while (entenumerator.MoveNext())
                    {
                        if (entenumerator.Current.Value.Translated.CompareTo(STATE_TRANSLATED) == 0)
                        {
                            tr++;
                        }
                    }
                    return tr;
                }
            }

            public override string ToString()
            {
                // There is no space before the suffix, so a caption of English gives
                // "English(Default)".
                if (IsDefault)
                {
                    return Caption +"(Default)";
                }
                // OpCo is the label of the OPCO that loaded the language, for example "JalvaRia
                // (Ireland): English".
                return this.OpCo + ": "  + Caption;
            }

        }
        /// <summary>
        /// Translated holds the trans attribute text, not a bool; Modified is neither read nor
        /// written by StringTable.
        /// </summary>
        public class StringDetail
        {
            public string Translated { get; set; }
            public string Value { get; set; }
            public string Name { get; set; }
            public string Context { get; set; }
            public bool Modified { get; set; }
            public StringDetail()
            {

            }
            public StringDetail(string name, string value, string translated, string context)
            {
                Name = name;
                Value = value;
                Translated = translated;
                Context = context;
            }
        }
    }
}
