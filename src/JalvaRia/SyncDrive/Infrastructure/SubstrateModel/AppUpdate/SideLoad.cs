/*
 * Loads carrier, config and update XML from local files named in a config.sideload file beside the
 * assembly, so that SNCConfigurationUpdate can prefer them over downloaded copies. Load finds the
 * assembly's folder and reads key=value lines. For each of the keys carriers, config and update,
 * it opens the named file relative to that folder through WebClient and parses it. Loaded becomes
 * true once any one document parses. Load expects a fresh instance, because it ends by setting the
 * dictionary to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Net;
using System.IO;


namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate
{
    class SideLoad : IDisposable
    {
        /// <summary>
        /// Keys read from the file are lower-cased before lookup, so these constants must stay
        /// lower case.
        /// </summary>
        private const string CARRIERS = "carriers";
        private const string CONFIG = "config";
        private const string UPDATE = "update";

        /// <summary>
        /// Becomes true when any of the three documents loads, without saying which one.
        /// </summary>
        private bool _loaded = false;

        private Dictionary<string, string> _data = null;

        private XDocument _carriers = null;
        private XDocument _config = null;
        private XDocument _update = null;

        private string _appLocation = null;

        internal string testlocation = null;


        public SideLoad()
        {
            _data = new Dictionary<string, string>();
        }

        public bool Loaded
        {
            get
            {
                return _loaded;
            }
        }

        public XDocument Carriers
        {
            get
            {
                return _carriers;
            }
        }

        public XDocument Config
        {
            get
            {
                return _config;
            }
        }

        public XDocument Update
        {
            get
            {
                return _update;
            }
        }

        public bool Load()
        {
            string location = ((testlocation) == null ? typeof(SideLoad).Assembly.Location : testlocation);
            // Everything before the last separator is the folder; with no separator, LastIndexOf
            // returns -1 and Substring throws.
            int n = location.LastIndexOf(Path.DirectorySeparatorChar);
            _appLocation = location.Substring(0, n);
            string configSideloadFile = _appLocation + Path.DirectorySeparatorChar + "config.sideload";

            
            if (File.Exists(configSideloadFile))
            {
                string[] lines = File.ReadAllLines(configSideloadFile);

                foreach (string line in lines)
                {
                    // Lines with no '=' or with more than one are skipped, so "config=a=b.xml"
                    // splits into three parts and is ignored. Values are kept exactly as written,
                    // spaces included.
                    string[] splitLine = line.Split(new char[] { '=' });
                    if (2 == splitLine.Length)
                    {
                        // A key given twice keeps its last value.
                        _data[splitLine[0].ToLower()] = splitLine[1];
                    }
                }
                // A file that exists but has no valid pairs leaves all three documents null and
                // Loaded false.
                if (0 != _data.Count())
                {
                    _carriers = GetXDocumentFor(CARRIERS);
                    _config = GetXDocumentFor(CONFIG);
                    _update = GetXDocumentFor(UPDATE);
                }
            }
            
            // This runs whether or not the file existed.
            _data.Clear();
            _data = null;

            return Loaded;
        }

        private XDocument GetXDocumentFor(string Key)
        {
            XDocument doc = null;
            string fname = "";

            // A missing key or an empty value yields null and leaves _loaded as it was.
            if (_data.TryGetValue(Key, out fname))
            {
                if (!string.IsNullOrEmpty(fname))
                {
                    doc = LoadFileToXDocument(fname);
                    if(null != doc)
                    {
                        _loaded = true;
                    }
                }
            }

            return doc;
        }

   
   

        /// <summary>
        /// Builds a file URI from the folder and the relative name, and WebClient.OpenRead on that
        /// URI reads the local file. Open or parse errors are written to the console and null is
        /// returned. A path that new Uri rejects throws before the try and propagates to the
        /// caller.
        /// </summary>
        internal XDocument LoadFileToXDocument(string path)
        {
            XDocument doc = null;

            Uri serverFUri = new Uri(_appLocation + Path.DirectorySeparatorChar + path);
            WebClient webClient = new WebClient();

            try
            {
                Stream streamFile = webClient.OpenRead(serverFUri);

                if (null != streamFile)
                {
                    StreamReader streamReader = new StreamReader(streamFile);

                    try
                    {
                        doc = XDocument.Load(streamReader);
                    }
                    finally
                    {
                        streamReader.Close();
                        streamFile.Close();
                    }
                }
                webClient.Dispose();
            }
            catch (Exception ex)
            { 
                Console.WriteLine(ex.Message);
            }

            return doc;
        }

        /// <summary>
        /// Only drops the document references; Loaded keeps its value.
        /// </summary>
        public void Dispose()
        {
            _config = null;
            _carriers = null;
            _update = null;
        }
    }
}
