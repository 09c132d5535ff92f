// Stand-in for the cloud service: an HttpListener on 127.0.0.1 that serves the config documents,
// sign-in (token, refresh, session delete), the vault REST API, the playlist extension and the
// update download, every reply built from the CloudStore state.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace CloudService
{
    /// <summary>
    /// The stand-in cloud service. Start() listens on http://127.0.0.1:Port/ until Stop().
    /// </summary>
    public class CloudServer : IDisposable
    {
        /// <summary>Config dvendpoint: the vault API base below serviceURL (the extension API is /dv/ext).</summary>
        public const string VaultEndpoint = "/dv/api";
        /// <summary>Config atpendpoint: the sign-in base below serviceURL.</summary>
        public const string AuthEndpoint = "/auth";

        private const string OctetStream = "application/octet-stream";
        private static readonly string[] _carrierOpCos = { "ie" };

        private readonly CloudServerOptions _options;
        private readonly CloudStore _store;
        private readonly Dictionary<string, PendingChallenge> _challenges = new Dictionary<string, PendingChallenge>();
        private readonly Random _random = new Random();
        private readonly object _logLock = new object();
        private HttpListener _listener;
        private Thread _thread;

        public CloudServer(CloudServerOptions options)
        {
            _options = options;
            _store = new CloudStore(options.StoreDirectory, options.Users);
        }

        /// <summary>The port listened on (chosen at Start when the options say 0).</summary>
        public int Port { get; private set; }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        /// <summary>The state; lock on it while reading it from another thread.</summary>
        public CloudStore Store
        {
            get { return _store; }
        }

        public void Start()
        {
            Port = _options.Port;
            if (Port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _thread = new Thread(Listen) { IsBackground = true, Name = "CloudServer" };
            _thread.Start();
        }

        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Listen()
        {
            HttpListener listener = _listener;
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            Reply reply;
            try
            {
                byte[] body = ReadAll(request.InputStream);
                reply = Route(request, body);
            }
            catch (ServiceException ex)
            {
                reply = Reply.Text(ex.Status, ex.Message);
            }
            catch (Exception ex)
            {
                reply = Reply.Text(500, ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                Write(context.Response, reply);
            }
            catch (Exception)
            {
                // The client went away.
            }
            if (_options.Log != null)
            {
                lock (_logLock)
                {
                    _options.Log.WriteLine(request.HttpMethod + " " + request.RawUrl + " " + reply.Status);
                }
            }
        }

        private static void Write(HttpListenerResponse response, Reply reply)
        {
            response.StatusCode = reply.Status;
            foreach (KeyValuePair<string, string> h in reply.Headers)
            {
                response.AddHeader(h.Key, h.Value);
            }
            if (reply.ContentType != null)
            {
                response.ContentType = reply.ContentType;
            }
            if (reply.FilePath != null)
            {
                using (FileStream f = File.OpenRead(reply.FilePath))
                {
                    if (reply.Gzip)
                    {
                        response.AddHeader("Content-Encoding", "gzip");
                        response.SendChunked = true;
                        using (GZipStream gz = new GZipStream(response.OutputStream, CompressionMode.Compress, true))
                        {
                            f.CopyTo(gz);
                        }
                    }
                    else
                    {
                        response.ContentLength64 = f.Length;
                        if (reply.Paced)
                        {
                            CopyPaced(f, response.OutputStream);
                        }
                        else
                        {
                            f.CopyTo(response.OutputStream);
                        }
                    }
                }
            }
            else
            {
                byte[] body = reply.Body ?? new byte[0];
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }

        private static void CopyPaced(Stream from, Stream to)
        {
            byte[] part = new byte[Math.Max(1, (from.Length + 19) / 20)];
            int n;
            while ((n = from.Read(part, 0, part.Length)) > 0)
            {
                to.Write(part, 0, n);
                to.Flush();
                Thread.Sleep(200);
            }
        }

        #region Routing

        private Reply Route(HttpListenerRequest request, byte[] body)
        {
            string raw = request.RawUrl;
            if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                raw = new Uri(raw).PathAndQuery;
            }
            int qm = raw.IndexOf('?');
            string path = qm < 0 ? raw : raw.Substring(0, qm);
            Dictionary<string, string> query = ParseForm(qm < 0 ? "" : raw.Substring(qm + 1));
            string[] s = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            string method = request.HttpMethod.ToUpperInvariant();

            if (s.Length > 0 && s[0] == "snc-conf")
            {
                return Config(method, s);
            }
            if (s.Length == 2 && s[0] == "update" && method == "GET" && _options.InstallerPath != null && s[1] == Path.GetFileName(_options.InstallerPath))
            {
                return new Reply(200) { ContentType = OctetStream, FilePath = _options.InstallerPath, Paced = true };
            }
            lock (_store)
            {
                if (s.Length > 0 && "/" + s[0] == AuthEndpoint)
                {
                    return SignIn(method, s.Skip(1).ToArray(), body);
                }
                if (s.Length > 2 && s[0] == "dv" && s[1] == "api")
                {
                    return Vault(method, s.Skip(2).ToArray(), query, body, request);
                }
                if (s.Length > 2 && s[0] == "dv" && s[1] == "ext")
                {
                    return Extension(method, s.Skip(2).ToArray(), body, request);
                }
            }
            throw new ServiceException(404, "no such resource: " + path);
        }

        private static void Require(string method, string expected)
        {
            if (method != expected)
            {
                throw new ServiceException(405, "method not allowed: " + method);
            }
        }

        #endregion

        #region Config and update documents

        private Reply Config(string method, string[] s)
        {
            Require(method, "GET");
            string serviceUrl = "http://127.0.0.1:" + Port;
            if (s.Length == 3 && s[1] == "snc-config" && _carrierOpCos.Any(o => string.Equals(o, s[2], StringComparison.OrdinalIgnoreCase)))
            {
                return Reply.Xml(200, Documents.SncConfig(BaseUrl, _options.UpdateVersion != null), "application/vnd.jalvaria.snc.config.pri+xml");
            }
            if (s.Length == 2 && s[1] == "carriers.xml")
            {
                return Reply.Xml(200, Documents.Carriers(serviceUrl, _carrierOpCos), "text/xml");
            }
            if (s.Length == 2 && s[1] == "config.xml")
            {
                return Reply.Xml(200, Documents.Config(_options, serviceUrl), "text/xml");
            }
            if (s.Length == 2 && s[1] == "appupdate.xml" && _options.UpdateVersion != null)
            {
                string location = BaseUrl + "update/" + Uri.EscapeDataString(Path.GetFileName(_options.InstallerPath));
                return Reply.Xml(200, Documents.Update(_options, location), "text/xml");
            }
            throw new ServiceException(404, "no such document");
        }

        #endregion

        #region Sign-in

        private Reply SignIn(string method, string[] s, byte[] body)
        {
            Dictionary<string, string> form = ParseForm(Encoding.UTF8.GetString(body));
            if (s.Length == 1 && s[0] == "token")
            {
                Require(method, "POST");
                string name = Get(form, "client_id");
                Account a = _store.FindAccountByName(name);
                bool known = _options.Users.Any(u => string.Equals(u.Key, name, StringComparison.OrdinalIgnoreCase) && u.Value == Get(form, "client_secret"));
                if (a == null || !known)
                {
                    throw new ServiceException(401, "bad user name or password");
                }
                Grant g = new Grant { Uid = a.Uid, RefreshToken = "rt" + CloudStore.NewId() };
                _store.State.Grants.Add(g);
                return Issue(a, g, Get(form, "tenant_id"));
            }
            if (s.Length == 2 && s[0] == "token" && s[1] == "refresh")
            {
                Require(method, "POST");
                Grant g = _store.State.Grants.FirstOrDefault(x => x.RefreshToken == Get(form, "refresh_token") && x.Uid == Get(form, "client_id"));
                if (g == null)
                {
                    throw new ServiceException(401, "bad refresh token");
                }
                return Issue(_store.FindAccount(g.Uid), g, Get(form, "tenant_id"));
            }
            if (s.Length == 2 && s[0] == "session")
            {
                Require(method, "DELETE");
                Account a = _store.FindAccount(s[1]);
                if (a == null)
                {
                    throw new ServiceException(404, "no such user");
                }
                _store.State.Sessions.RemoveAll(x => x.Uid == a.Uid);
                _store.State.Grants.RemoveAll(x => x.Uid == a.Uid);
                _store.Save();
                return Reply.Empty(204);
            }
            throw new ServiceException(404, "no such resource");
        }

        /// <summary>
        /// A new access token for the user: JSON UserAuth plus the NWB session cookie.
        /// </summary>
        private Reply Issue(Account a, Grant g, string tenant)
        {
            _store.State.Sessions.RemoveAll(x => x.Expires <= DateTime.UtcNow);
            Session session = new Session
            {
                Uid = a.Uid,
                AccessToken = CloudStore.NewId(),
                Expires = DateTime.UtcNow.AddSeconds(_options.TokenLifetimeSeconds)
            };
            _store.State.Sessions.Add(session);
            _store.Save();
            Reply reply = Reply.Json(200, Documents.UserAuth(a.Uid, g.RefreshToken, session.AccessToken, tenant));
            reply.Headers["Set-Cookie"] = "NWB=" + session.AccessToken + "; Path=/";
            return reply;
        }

        /// <summary>
        /// The user a vault or extension URI names, once the NWB token (Authorization header or
        /// cookie) is found to be a live session of that same user.
        /// </summary>
        private Account Authorize(HttpListenerRequest request, string uriUser)
        {
            string token = null;
            Match m = Regex.Match(request.Headers["Authorization"] ?? "", "token=\"([^\"]*)\"");
            if (m.Success)
            {
                token = m.Groups[1].Value;
            }
            foreach (string part in (request.Headers["Cookie"] ?? "").Split(';'))
            {
                if (token == null && part.Trim().StartsWith("NWB=", StringComparison.Ordinal))
                {
                    token = part.Trim().Substring(4);
                }
            }
            Session session = _store.State.Sessions.FirstOrDefault(x => token != null && x.AccessToken == token && x.Expires > DateTime.UtcNow);
            if (session == null)
            {
                throw new ServiceException(401, "not signed in or session expired");
            }
            Account a = _store.FindAccount(uriUser);
            if (a == null)
            {
                throw new ServiceException(404, "no such user");
            }
            if (a.Uid != session.Uid)
            {
                throw new ServiceException(403, "another user's resource");
            }
            return a;
        }

        #endregion

        #region Vault

        private Reply Vault(string method, string[] s, Dictionary<string, string> q, byte[] body, HttpListenerRequest request)
        {
            if (s.Length < 2 || s[0] != "user")
            {
                throw new ServiceException(404, "no such resource");
            }
            Account a = Authorize(request, s[1]);
            if (s.Length == 2)
            {
                Require(method, "GET");
                return Reply.Xml(200, Documents.User(a, _options.Quota));
            }
            if (s.Length == 3 && s[2] == "usage")
            {
                Require(method, "GET");
                return Reply.Xml(200, Documents.Usage(_options.Quota, CloudStore.Usage(a)));
            }
            if (s[2] == "repository")
            {
                return Repository(method, a, s, q, body, request);
            }
            if (s[2] == "content")
            {
                return Content(method, a, s, q, body);
            }
            if (s.Length == 3 && s[2] == "job")
            {
                Require(method, "GET");
                JobState j = _store.State.Jobs.FirstOrDefault(x => x.Uid == Get(q, "uid") && x.Owner == a.Uid);
                if (j == null)
                {
                    throw new ServiceException(404, "no such job");
                }
                // The file was assembled when the job was made, so every poll finds it done.
                return Reply.Xml(200, Documents.Job(j, "DONE"));
            }
            throw new ServiceException(404, "no such resource");
        }

        private Reply Repository(string method, Account a, string[] s, Dictionary<string, string> q, byte[] body, HttpListenerRequest request)
        {
            if (s.Length == 3)
            {
                if (method == "GET")
                {
                    return Reply.Xml(200, Documents.Repositories(a));
                }
                Require(method, "POST");
                string name = Get(q, "name");
                if (string.IsNullOrEmpty(name))
                {
                    throw new ServiceException(400, "name missing");
                }
                Repo existing = _store.FindRepo(a, name);
                if (existing != null)
                {
                    return Reply.Xml(200, Documents.Repository(existing));
                }
                Repo created = _store.CreateRepo(a, name);
                _store.Save();
                return Reply.Xml(201, Documents.Repository(created));
            }
            Repo r = _store.FindRepo(a, s[3]);
            if (r == null)
            {
                throw new ServiceException(404, "no such repository: " + s[3]);
            }
            if (s.Length == 4)
            {
                if (method == "GET")
                {
                    return Reply.Xml(200, Documents.Repository(r));
                }
                if (method == "DELETE")
                {
                    a.Repositories.Remove(r);
                    _store.Save();
                    return Reply.Empty(204);
                }
                Require(method, "POST");
                string name = Get(q, "name");
                if (string.IsNullOrEmpty(name) || (name != r.Name && _store.FindRepo(a, name) != null))
                {
                    throw new ServiceException(400, "bad new name");
                }
                r.Name = name;
                r.LastModified = _store.Tick();
                _store.Save();
                return Reply.Xml(200, Documents.Repository(r));
            }
            string kind = s[4];
            string path = CloudStore.Norm(Get(q, "path"));
            bool showDeleted = IsTrue(Get(q, "showDeleted"));
            if (s.Length == 5 && kind == "sync")
            {
                Require(method, "GET");
                return Reply.Xml(200, Documents.Folder(r.Root, "/", int.MaxValue, true));
            }
            if (s.Length == 5 && kind == "folder")
            {
                if (method == "GET")
                {
                    Node n = _store.Find(r, path);
                    if (n == null || !n.IsFolder || (n.Deleted && !showDeleted))
                    {
                        throw new ServiceException(404, "no such folder: " + path);
                    }
                    return Reply.Xml(200, Documents.Folder(n, path, 1, showDeleted));
                }
                if (method == "DELETE")
                {
                    _store.Delete(r, path, true, IsTrue(Get(q, "purge")));
                    _store.Save();
                    return Reply.Empty(200);
                }
                Require(method, "POST");
                return CreateFolder(r, CloudStore.Join(Get(q, "path"), Get(q, "name") ?? ""));
            }
            if (s.Length == 5 && kind == "file")
            {
                if (method == "GET")
                {
                    Node n = LiveFile(r, path, showDeleted);
                    return Reply.Xml(200, Documents.File(n, CloudStore.Parent(path)));
                }
                if (method == "DELETE")
                {
                    _store.Delete(r, path, false, IsTrue(Get(q, "purge")));
                    _store.Save();
                    return Reply.Empty(200);
                }
                Require(method, "POST");
                return CreateFile(a, r, request.ContentType, body);
            }
            if (s.Length == 6 && kind == "file" && s[5] == "content")
            {
                Require(method, "GET");
                Node n = LiveFile(r, path, false);
                // versionUid names an earlier content by its checksum; without it the newest is sent.
                string version = Get(q, "versionUid");
                if (version != null && !n.Versions.Contains(version))
                {
                    throw new ServiceException(404, "no such version: " + version);
                }
                Blob b = _store.FindBlobByChecksum(version ?? n.Checksum);
                bool gzip = (request.Headers["Accept-Encoding"] ?? "").IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0;
                return new Reply(200) { ContentType = OctetStream, FilePath = _store.BlobPath(b), Gzip = gzip };
            }
            if (s.Length == 6 && kind == "operations" && (s[5] == "move" || s[5] == "copy"))
            {
                Require(method, "POST");
                string destination = CloudStore.Norm(Get(q, "destination"));
                Node n = _store.MoveOrCopy(a, r, Get(q, "source"), destination, s[5] == "copy", _options.Quota);
                _store.Save();
                return Reply.Xml(200, n.IsFolder
                    ? Documents.Folder(n, destination, 0, false)
                    : Documents.File(n, CloudStore.Parent(destination)));
            }
            throw new ServiceException(404, "no such resource");
        }

        private Node LiveFile(Repo r, string path, bool showDeleted)
        {
            Node n = _store.Find(r, path);
            if (n == null || n.IsFolder || (n.Deleted && !showDeleted))
            {
                throw new ServiceException(404, "no such file: " + path);
            }
            return n;
        }

        /// <summary>
        /// POST .../folder?name=c&amp;path=/a/b/: 201 with the new folder, 200 when it exists.
        /// </summary>
        private Reply CreateFolder(Repo r, string path)
        {
            Node n = _store.Find(r, path);
            if (n != null && n.IsFolder && !n.Deleted)
            {
                return Reply.Xml(200, Documents.Folder(n, path, 0, false));
            }
            DateTime now = _store.Tick();
            n = _store.EnsureFolder(r, path, now);
            n.VersionCreated = now;
            _store.Touch(r, CloudStore.Parent(path), now);
            _store.Save();
            return Reply.Xml(201, Documents.Folder(n, path, 0, false));
        }

        /// <summary>
        /// POST .../file: a multipart body (the files XML, then the bytes unless the XML carries a
        /// content token) or, after a chunked upload, a bare files XML whose contentToken lists the
        /// chunk tokens in order. One token or bytes: 201 with files; several tokens: the file is
        /// assembled and the reply is 202 with a job.
        /// </summary>
        private Reply CreateFile(Account a, Repo r, string contentType, byte[] body)
        {
            byte[] xml = body;
            byte[] data = null;
            if ((contentType ?? "").StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                Match m = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?");
                if (!m.Success)
                {
                    throw new ServiceException(400, "multipart without boundary");
                }
                List<KeyValuePair<string, byte[]>> parts = ParseMultipart(body, m.Groups[1].Value.Trim());
                if (parts.Count == 0)
                {
                    throw new ServiceException(400, "empty multipart body");
                }
                KeyValuePair<string, byte[]> files = parts.FirstOrDefault(p => p.Key == "files");
                xml = files.Value ?? parts[0].Value;
                data = parts.Where(p => p.Key != null && p.Key != "files").Select(p => p.Value).FirstOrDefault();
            }
            XElement file = ParseXml(xml).DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "file");
            if (file == null)
            {
                throw new ServiceException(400, "no file element");
            }
            string name = Child(file, "name");
            string parentPath = Child(file, "parentPath");
            string checksum = Child(file, "checksum");
            string tokens = Child(file, "contentToken");
            if (string.IsNullOrEmpty(name))
            {
                throw new ServiceException(400, "file name missing");
            }
            List<CustomAttr> custom = file.Elements().Where(e => e.Name.LocalName == "customAttribute")
                .Select(e => new CustomAttr { Name = (string)e.Attribute("name"), Value = e.Value }).ToList();

            Blob blob;
            bool assembled = false;
            if (data != null)
            {
                blob = _store.AddBlob(data, a.Uid);
            }
            else if (!string.IsNullOrEmpty(tokens))
            {
                string[] list = tokens.Split(',');
                if (list.Length == 1)
                {
                    blob = _store.FindBlobByToken(list[0].Trim());
                    if (blob == null)
                    {
                        throw new ServiceException(400, "unknown content token: " + list[0]);
                    }
                }
                else
                {
                    blob = _store.Assemble(list, a.Uid);
                    assembled = true;
                }
            }
            else
            {
                throw new ServiceException(400, "neither bytes nor content token");
            }
            if (!string.IsNullOrEmpty(checksum) && checksum != blob.Checksum)
            {
                throw new ServiceException(400, "checksum " + checksum + " does not match the content " + blob.Checksum);
            }
            Node n = _store.PutFile(a, r, parentPath, name, blob, Child(file, "contentType"), custom, _options.Quota);
            string path = CloudStore.Join(parentPath, name);
            if (assembled)
            {
                JobState job = new JobState { Uid = "job" + CloudStore.NewId(), Owner = a.Uid, Path = path };
                _store.State.Jobs.Add(job);
                _store.Save();
                return Reply.Xml(202, Documents.Job(job, "PENDING"));
            }
            _store.Save();
            return Reply.Xml(201, Documents.Files(n, CloudStore.Parent(path)));
        }

        /// <summary>
        /// user/{u}/content (chunk upload), content/query (dedup by checksum, or a challenge when
        /// another user holds the bytes) and content/query/response (the challenge answers).
        /// </summary>
        private Reply Content(string method, Account a, string[] s, Dictionary<string, string> q, byte[] body)
        {
            Require(method, "POST");
            if (s.Length == 3)
            {
                string checksum = Get(q, "checksum");
                string size = Get(q, "size");
                if (!string.IsNullOrEmpty(checksum) && checksum != CloudStore.Hex(CloudStore.Sha256(body)))
                {
                    throw new ServiceException(400, "checksum does not match the body");
                }
                if (!string.IsNullOrEmpty(size) && size != body.Length.ToString())
                {
                    throw new ServiceException(400, "size does not match the body");
                }
                Blob b = _store.AddBlob(body, a.Uid);
                _store.Save();
                return Reply.Xml(201, Documents.ContentToken(b));
            }
            if (s.Length == 4 && s[3] == "query")
            {
                Blob b = _store.FindBlobByChecksum(Get(q, "checksum"));
                if (b == null)
                {
                    return Reply.Xml(200, Documents.Contents(new XElement[0]));
                }
                if (b.Owners.Contains(a.Uid) || b.Size == 0)
                {
                    return Reply.Xml(200, Documents.Contents(new[] { Documents.Content(b) }));
                }
                PendingChallenge c = new PendingChallenge { Uid = a.Uid, Checksum = b.Checksum };
                c.Length = Math.Min(b.Size, 4096);
                c.Offset = (long)(_random.NextDouble() * (b.Size - c.Length));
                string token = CloudStore.NewId();
                _challenges[token] = c;
                return Reply.Xml(200, Documents.Contents(new[] { Documents.Challenge(b.Checksum, c.Length, c.Offset, token) }));
            }
            if (s.Length == 5 && s[3] == "query" && s[4] == "response")
            {
                List<XElement> found = new List<XElement>();
                foreach (XElement e in ParseXml(body).Descendants().Where(x => x.Name.LocalName == "contentChallengeResponse"))
                {
                    string token = (string)e.Attribute("token") ?? "";
                    PendingChallenge c;
                    if (!_challenges.TryGetValue(token, out c) || c.Uid != a.Uid)
                    {
                        continue;
                    }
                    _challenges.Remove(token);
                    Blob b = _store.FindBlobByChecksum(c.Checksum);
                    byte[] slice = new byte[c.Length];
                    using (FileStream f = File.OpenRead(_store.BlobPath(b)))
                    {
                        f.Seek(c.Offset, SeekOrigin.Begin);
                        int read = 0;
                        while (read < slice.Length)
                        {
                            read += f.Read(slice, read, slice.Length - read);
                        }
                    }
                    byte[] proof = Encoding.UTF8.GetBytes(token).Concat(CloudStore.Sha256(slice)).ToArray();
                    if (CloudStore.Hex(CloudStore.Sha256(proof)) == (string)e.Attribute("response"))
                    {
                        b.Owners.Add(a.Uid);
                        found.Add(Documents.Content(b));
                    }
                }
                _store.Save();
                return Reply.Xml(200, Documents.Contents(found));
            }
            throw new ServiceException(404, "no such resource");
        }

        #endregion

        #region Extension (playlists)

        private Reply Extension(string method, string[] s, byte[] body, HttpListenerRequest request)
        {
            if (s.Length != 3 || s[0] != "user" || s[2] != "playlist")
            {
                throw new ServiceException(404, "no such resource");
            }
            Account a = Authorize(request, s[1]);
            if (method == "GET")
            {
                return Reply.Xml(200, Documents.Playlists(a));
            }
            Require(method, "POST");
            XElement definition = ParseXml(body);
            string name = Child(definition, "name");
            if (string.IsNullOrEmpty(name))
            {
                throw new ServiceException(400, "playlist name missing");
            }
            Playlist p = new Playlist
            {
                Uid = "pl" + CloudStore.NewId(),
                Name = name,
                Type = Child(definition, "type") ?? "music",
                Created = _store.Tick()
            };
            a.Playlists.Add(p);
            _store.Save();
            return Reply.Xml(201, Documents.Playlist(p));
        }

        #endregion

        #region Parsing helpers

        private class PendingChallenge
        {
            public string Uid;
            public string Checksum;
            public long Offset;
            public long Length;
        }

        private static byte[] ReadAll(Stream s)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>Form or query text: '+' is a space, %XX escapes are undone.</summary>
        private static Dictionary<string, string> ParseForm(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int eq = pair.IndexOf('=');
                string key = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                string value = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                values[key] = value;
            }
            return values;
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        private static bool IsTrue(string value)
        {
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static XElement ParseXml(byte[] data)
        {
            try
            {
                return XDocument.Parse(Encoding.UTF8.GetString(data).Trim('\uFEFF', ' ', '\r', '\n', '\t', '\0')).Root;
            }
            catch (Exception ex)
            {
                throw new ServiceException(400, "bad XML: " + ex.Message);
            }
        }

        private static string Child(XElement e, string localName)
        {
            XElement c = e.Elements().FirstOrDefault(x => x.Name.LocalName == localName);
            return c == null ? null : c.Value;
        }

        /// <summary>
        /// Splits a multipart body into (form-data name, bytes) parts. Lines may end in CRLF or LF
        /// (the client writes them with WriteLine); the line end before each boundary is not part
        /// of the data.
        /// </summary>
        private static List<KeyValuePair<string, byte[]>> ParseMultipart(byte[] body, string boundary)
        {
            List<KeyValuePair<string, byte[]>> parts = new List<KeyValuePair<string, byte[]>>();
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int pos = IndexOf(body, delimiter, 0);
            // Whether lines end in CRLF, as seen on the first boundary line.
            bool crlf = pos >= 0 && pos + delimiter.Length < body.Length && body[pos + delimiter.Length] == '\r';
            while (pos >= 0)
            {
                int p = pos + delimiter.Length;
                if (p + 1 < body.Length && body[p] == '-' && body[p + 1] == '-')
                {
                    break;
                }
                p = Array.IndexOf(body, (byte)'\n', p) + 1;
                if (p == 0)
                {
                    break;
                }
                string name = null;
                while (true)
                {
                    int end = Array.IndexOf(body, (byte)'\n', p);
                    if (end < 0)
                    {
                        return parts;
                    }
                    string line = Encoding.UTF8.GetString(body, p, end - p).TrimEnd('\r');
                    p = end + 1;
                    if (line.Length == 0)
                    {
                        break;
                    }
                    Match m = Regex.Match(line, "^Content-Disposition:.*?\\bname=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        name = m.Groups[1].Value;
                    }
                }
                int next = IndexOf(body, delimiter, p);
                int stop = next < 0 ? body.Length : next;
                if (next >= 0 && stop > p && body[stop - 1] == '\n')
                {
                    stop--;
                    if (crlf && stop > p && body[stop - 1] == '\r')
                    {
                        stop--;
                    }
                }
                byte[] data = new byte[stop - p];
                Buffer.BlockCopy(body, p, data, 0, data.Length);
                parts.Add(new KeyValuePair<string, byte[]>(name, data));
                pos = next;
            }
            return parts;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = Math.Max(0, start); i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion
    }
}
