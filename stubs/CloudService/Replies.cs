// Stand-in for the cloud service: the XML and JSON documents it answers with, built from the
// stored state, in the namespaces the client's XmlSerializer types declare.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace CloudService
{
    /// <summary>
    /// One HTTP reply: status, body (bytes or a file), content type and extra headers.
    /// </summary>
    public class Reply
    {
        public const string VaultType = "application/vnd.jalvaria.dv-1.5+xml";

        public Reply(int status)
        {
            Status = status;
            Headers = new Dictionary<string, string>();
        }

        public int Status { get; set; }
        public string ContentType { get; set; }
        public byte[] Body { get; set; }
        /// <summary>A file sent as the body, gzipped when Gzip is set.</summary>
        public string FilePath { get; set; }
        public bool Gzip { get; set; }
        /// <summary>FilePath is sent in 20 parts 200 ms apart, so a download can be watched and cancelled.</summary>
        public bool Paced { get; set; }
        public Dictionary<string, string> Headers { get; private set; }

        public static Reply Xml(int status, XElement root)
        {
            return Xml(status, root, VaultType);
        }

        public static Reply Xml(int status, XElement root, string contentType)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
                using (XmlWriter w = XmlWriter.Create(ms, settings))
                {
                    new XDocument(root).Save(w);
                }
                return new Reply(status) { ContentType = contentType, Body = ms.ToArray() };
            }
        }

        public static Reply Json(int status, Dictionary<string, object> values)
        {
            string text = new JavaScriptSerializer().Serialize(values);
            return new Reply(status) { ContentType = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
        }

        public static Reply Text(int status, string text)
        {
            return new Reply(status) { ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text + "\n") };
        }

        public static Reply Empty(int status)
        {
            return new Reply(status);
        }
    }

    /// <summary>
    /// Builds the documents of the vault, extension and config APIs.
    /// </summary>
    public static class Documents
    {
        public static readonly XNamespace Dv = "http://dv.jalvaria.com/ns/1.0";
        public static readonly XNamespace Va = "http://vault.example/ns/1.0";
        public static readonly XNamespace Pl = "http://playlist.dv.jalvaria.com/ns/1.0";

        public static string Date(DateTime d)
        {
            return XmlConvert.ToString(d, XmlDateTimeSerializationMode.Utc);
        }

        public static string Bool(bool b)
        {
            return b ? "true" : "false";
        }

        public static XElement Usage(long allowed, long total)
        {
            return new XElement(Va + "usage",
                new XElement(Va + "allowed", allowed),
                new XElement(Va + "total", total));
        }

        public static XElement User(Account a, long quota)
        {
            return new XElement(Va + "user",
                new XElement(Va + "phone", ""),
                new XElement(Va + "email", a.Name.Contains("@") ? a.Name : ""),
                new XElement(Va + "firstName", a.Name),
                new XElement(Va + "lastName", ""),
                new XElement(Va + "uid", a.Uid),
                new XElement(Va + "accountName", a.Name),
                new XElement(Va + "notificationMethod", "EMAIL"),
                new XElement(Va + "accountStatus", "Active"),
                new XElement(Va + "serviceLevel", "STANDARD"),
                new XElement(Va + "repositoryCount", a.Repositories.Count),
                Usage(quota, CloudStore.Usage(a)));
        }

        public static XElement Repository(Repo r)
        {
            return new XElement(Va + "repository",
                new XElement(Va + "name", r.Name),
                new XElement(Va + "totalUsage", CloudStore.LiveSize(r.Root)),
                new XElement(Va + "lastModified", Date(r.LastModified)));
        }

        public static XElement Repositories(Account a)
        {
            return new XElement(Va + "repositories", a.Repositories.Select(Repository));
        }

        public static XElement File(Node n, string parentPath)
        {
            return new XElement(Dv + "file",
                new XElement(Dv + "name", n.Name),
                new XElement(Dv + "parentPath", parentPath),
                new XElement(Dv + "checksum", n.Checksum),
                n.Custom.Select(c => new XElement(Dv + "customAttribute", new XAttribute("name", c.Name ?? ""), c.Value ?? "")),
                new XElement(Dv + "size", n.Size),
                new XElement(Dv + "contentType", n.ContentType ?? ""),
                new XElement(Dv + "versionCreated", Date(n.VersionCreated)),
                new XElement(Dv + "deleted", Bool(n.Deleted)));
        }

        /// <summary>
        /// A folder with its children down to the given depth (1: immediate children without
        /// theirs); deleted children only when showDeleted.
        /// </summary>
        public static XElement Folder(Node n, string path, int depth, bool showDeleted)
        {
            string parentPath = path == "/" ? "" : CloudStore.Parent(path);
            XElement e = new XElement(Dv + "folder",
                new XElement(Dv + "name", n.Name),
                new XElement(Dv + "parentPath", parentPath),
                new XElement(Dv + "size", CloudStore.LiveSize(n)));
            if (depth > 0)
            {
                IEnumerable<Node> shown = n.Children.Where(c => showDeleted || !c.Deleted).OrderBy(c => c.Name, StringComparer.Ordinal);
                foreach (Node c in shown.Where(c => c.IsFolder))
                {
                    e.Add(Folder(c, CloudStore.Join(path, c.Name), depth - 1, showDeleted));
                }
                foreach (Node c in shown.Where(c => !c.IsFolder))
                {
                    e.Add(File(c, path));
                }
            }
            e.Add(new XElement(Dv + "versionCreated", Date(n.VersionCreated)),
                new XElement(Dv + "deleted", Bool(n.Deleted)));
            return e;
        }

        public static XElement Files(Node n, string parentPath)
        {
            return new XElement(Dv + "files", File(n, parentPath));
        }

        public static XElement ContentToken(Blob b)
        {
            return new XElement(Dv + "content",
                new XElement(Dv + "contentToken", b.Token),
                new XElement(Dv + "checksum", b.Checksum),
                new XElement(Dv + "size", b.Size));
        }

        public static XElement Content(Blob b)
        {
            return new XElement(Dv + "content",
                new XElement(Dv + "contentToken", b.Token),
                new XElement(Dv + "checksum", b.Checksum),
                new XElement(Dv + "size", b.Size),
                new XElement(Dv + "chunk", "false"));
        }

        public static XElement Challenge(string checksum, long length, long offset, string token)
        {
            return new XElement(Dv + "contentChallenge",
                new XAttribute("checksum", checksum),
                new XAttribute("length", length),
                new XAttribute("offset", offset),
                new XAttribute("token", token));
        }

        public static XElement Contents(IEnumerable<XElement> items)
        {
            return new XElement(Dv + "contents", items);
        }

        public static XElement Job(JobState j, string status)
        {
            return new XElement(Dv + "job",
                new XElement(Dv + "link", new XAttribute("rel", "file"), j.Path),
                new XElement(Dv + "uid", j.Uid),
                new XElement(Dv + "status", status));
        }

        public static XElement Playlist(Playlist p)
        {
            return new XElement(Pl + "playlistDefinition",
                new XElement(Pl + "uid", p.Uid),
                new XElement(Pl + "name", p.Name),
                new XElement(Pl + "type", p.Type),
                new XElement(Pl + "mimeTypeRegex", p.Type == "music" ? "audio/.*" : ".*"),
                new XElement(Pl + "expired", "false"),
                new XElement(Pl + "creationDate", Date(p.Created)));
        }

        public static XElement Playlists(Account a)
        {
            return new XElement(Pl + "playlistDefinitions", a.Playlists.Select(Playlist));
        }

        public static Dictionary<string, object> UserAuth(string lcid, string refreshToken, string accessToken, string tenant)
        {
            return new Dictionary<string, object>
            {
                { "lcid", lcid },
                { "refresh_token", refreshToken },
                { "access_token", accessToken },
                { "tenant_id", tenant ?? "" }
            };
        }

        #region Config documents

        public static XElement SncConfig(string baseUrl, bool withUpdate)
        {
            XElement e = new XElement("sncConfig", new XAttribute("version", "1"),
                new XElement("roaming", "false"),
                new XElement("carriers", baseUrl + "snc-conf/carriers.xml"),
                new XElement("config.xml", baseUrl + "snc-conf/config.xml"));
            if (withUpdate)
            {
                e.Add(new XElement("appupdate.xml", baseUrl + "snc-conf/appupdate.xml"));
            }
            return e;
        }

        public static XElement Carriers(string serviceUrl, IEnumerable<string> opcos)
        {
            return new XElement("carriers", opcos.Select(o => new XElement("carrier",
                new XAttribute("Name", "SyncDrive " + o.ToUpperInvariant()),
                new XAttribute("OpCo", o),
                new XAttribute("country", o.ToUpperInvariant()),
                new XAttribute("MCC", "272"),
                new XAttribute("registrationURL", serviceUrl + "/register"),
                new XAttribute("browseRegistration", "true"),
                new XAttribute("service", "syncdrive"),
                new XAttribute("serviceURL", serviceUrl),
                new XAttribute("helpURL", serviceUrl + "/help"),
                new XAttribute("tandcURL", serviceUrl + "/terms"))));
        }

        public static XElement Config(CloudServerOptions o, string serviceUrl)
        {
            XElement e = new XElement("config",
                new XElement("urlEndpoints",
                    new XElement("dvendpoint", CloudServer.VaultEndpoint),
                    new XElement("atpendpoint", CloudServer.AuthEndpoint)),
                new XElement("url", new XElement("upgrade", serviceUrl + "/upgrade?lcid={0}&opco={1}&user={2}&lang={3}&token={4}")),
                new XElement("defaultrepositoryname", "SyncDrive"),
                new XElement("fallbacksettings", "3000,5000,10000"),
                new XElement("deployLocalHelp", Bool(o.DeployLocalHelp)));
            if (o.MediaUploadLimit.HasValue)
            {
                e.Add(new XElement("mediaUploadLimit", o.MediaUploadLimit.Value));
            }
            return e;
        }

        public static XElement Update(CloudServerOptions o, string installerUrl)
        {
            return new XElement("update",
                new XElement("pc",
                    new XElement("details",
                        new XAttribute("Mandatory", o.UpdateMandatory ? "1" : "0"),
                        new XAttribute("Version", o.UpdateVersion),
                        new XAttribute("UpdateLocation", installerUrl)),
                    new XElement("description", new XAttribute("text", "SyncDrive " + o.UpdateVersion))));
        }

        #endregion
    }
}
