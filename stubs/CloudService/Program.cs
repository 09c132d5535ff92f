// Stand-in for the cloud service: the command line that starts it, and the options it takes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace CloudService
{
    /// <summary>
    /// Options of the stand-in cloud service, as given on its command line.
    /// </summary>
    public class CloudServerOptions
    {
        public const string Usage =
            "usage: CloudService.exe --port N --store DIR --user NAME:PASSWORD [--user ...] [--quota BYTES]\n" +
            "       [--token-lifetime SECONDS] [--media-limit N] [--deploy-help]\n" +
            "       [--update VERSION [--mandatory] --installer FILE]\n" +
            "  --port 0 picks a free port.";

        public CloudServerOptions()
        {
            Users = new List<KeyValuePair<string, string>>();
            Quota = 5L * 1024 * 1024 * 1024;
            TokenLifetimeSeconds = 3600;
            MediaUploadLimit = 1024L * 1024 * 1024;
            Log = Console.Out;
        }

        /// <summary>Port on 127.0.0.1; 0 picks a free one.</summary>
        public int Port { get; set; }

        /// <summary>Folder holding the state document and the content blobs.</summary>
        public string StoreDirectory { get; set; }

        /// <summary>Accounts as (name, password).</summary>
        public List<KeyValuePair<string, string>> Users { get; private set; }

        /// <summary>Bytes each user may store (usage.allowed).</summary>
        public long Quota { get; set; }

        /// <summary>Seconds an access token stays valid.</summary>
        public int TokenLifetimeSeconds { get; set; }

        /// <summary>Config key mediaUploadLimit (bytes, 1 GB unless given); null leaves it out.</summary>
        public long? MediaUploadLimit { get; set; }

        /// <summary>Config key deployLocalHelp.</summary>
        public bool DeployLocalHelp { get; set; }

        /// <summary>Version offered by the appupdate document; null serves no update.</summary>
        public string UpdateVersion { get; set; }

        public bool UpdateMandatory { get; set; }

        /// <summary>File served as the update installer.</summary>
        public string InstallerPath { get; set; }

        /// <summary>Where the request log goes (one line per request).</summary>
        public TextWriter Log { get; set; }

        /// <summary>
        /// Reads the command line; returns null when it is wrong.
        /// </summary>
        public static CloudServerOptions Parse(string[] args)
        {
            CloudServerOptions o = new CloudServerOptions();
            bool portGiven = false;
            bool mandatory = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i];
                    switch (a)
                    {
                        case "--port":
                            o.Port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                            portGiven = o.Port >= 0 && o.Port <= 65535;
                            break;
                        case "--store":
                            o.StoreDirectory = args[++i];
                            break;
                        case "--user":
                            string u = args[++i];
                            int colon = u.IndexOf(':');
                            if (colon <= 0)
                            {
                                return null;
                            }
                            o.Users.Add(new KeyValuePair<string, string>(u.Substring(0, colon), u.Substring(colon + 1)));
                            break;
                        case "--quota":
                            o.Quota = long.Parse(args[++i], CultureInfo.InvariantCulture);
                            break;
                        case "--token-lifetime":
                            o.TokenLifetimeSeconds = int.Parse(args[++i], CultureInfo.InvariantCulture);
                            break;
                        case "--media-limit":
                            o.MediaUploadLimit = long.Parse(args[++i], CultureInfo.InvariantCulture);
                            break;
                        case "--deploy-help":
                            o.DeployLocalHelp = true;
                            break;
                        case "--update":
                            o.UpdateVersion = args[++i];
                            break;
                        case "--mandatory":
                            mandatory = true;
                            break;
                        case "--installer":
                            o.InstallerPath = args[++i];
                            break;
                        default:
                            return null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            o.UpdateMandatory = mandatory;
            if (!portGiven || string.IsNullOrEmpty(o.StoreDirectory) || o.Users.Count == 0 || o.TokenLifetimeSeconds <= 0)
            {
                return null;
            }
            // An update needs its installer; the installer and --mandatory need an update.
            if ((o.UpdateVersion == null) != (o.InstallerPath == null) || (mandatory && o.UpdateVersion == null))
            {
                return null;
            }
            if (o.InstallerPath != null && !File.Exists(o.InstallerPath))
            {
                return null;
            }
            return o;
        }
    }

    /// <summary>
    /// Runs the stand-in cloud service until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            CloudServerOptions options = CloudServerOptions.Parse(args);
            if (options == null)
            {
                Console.Error.WriteLine(CloudServerOptions.Usage);
                return 2;
            }
            CloudServer server = new CloudServer(options);
            server.Start();
            Console.WriteLine("listening on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
