// Stand-in for the cloud service: its stored state (accounts, sessions, repositories with their
// folder/file trees, content blobs, jobs, playlists), kept in state.xml and blobs/ under the store folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace CloudService
{
    /// <summary>
    /// Everything the service stores, written to state.xml after every change.
    /// </summary>
    public class StoreState
    {
        public List<Account> Accounts = new List<Account>();
        public List<Session> Sessions = new List<Session>();
        public List<Grant> Grants = new List<Grant>();
        public List<Blob> Blobs = new List<Blob>();
        public List<JobState> Jobs = new List<JobState>();
    }

    /// <summary>A user: uid (also the lcid), account name, repositories and playlists.</summary>
    public class Account
    {
        public string Uid;
        public string Name;
        public List<Repo> Repositories = new List<Repo>();
        public List<Playlist> Playlists = new List<Playlist>();
    }

    /// <summary>A repository and the root of its tree.</summary>
    public class Repo
    {
        public string Name;
        public DateTime LastModified;
        public Node Root;
    }

    /// <summary>A folder or file in a repository tree; a file refers to its content by checksum.</summary>
    public class Node
    {
        public string Name;
        public bool IsFolder;
        public bool Deleted;
        public DateTime VersionCreated;
        public string Checksum;
        /// <summary>The checksums of the file's earlier contents, its versionUids.</summary>
        public List<string> Versions = new List<string>();
        public long Size;
        public string ContentType;
        public List<CustomAttr> Custom = new List<CustomAttr>();
        public List<Node> Children = new List<Node>();
    }

    /// <summary>A file's customAttribute (win-name, win-attributes).</summary>
    public class CustomAttr
    {
        [XmlAttribute]
        public string Name;
        [XmlText]
        public string Value;
    }

    /// <summary>Content bytes (blobs/&lt;checksum&gt;) with their token and the users known to hold them.</summary>
    public class Blob
    {
        public string Token;
        public string Checksum;
        public long Size;
        public List<string> Owners = new List<string>();
    }

    /// <summary>An access token (the NWB cookie value) and when it expires.</summary>
    public class Session
    {
        public string Uid;
        public string AccessToken;
        public DateTime Expires;
    }

    /// <summary>A refresh token, valid until the user's session is deleted.</summary>
    public class Grant
    {
        public string Uid;
        public string RefreshToken;
    }

    /// <summary>A chunked file assembly reported through GET user/{u}/job.</summary>
    public class JobState
    {
        public string Uid;
        public string Owner;
        public string Path;
    }

    /// <summary>A playlist definition of the media extension API.</summary>
    public class Playlist
    {
        public string Uid;
        public string Name;
        public string Type;
        public DateTime Created;
    }

    /// <summary>
    /// An error reply: the HTTP status and a short text.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(int status, string message)
            : base(message)
        {
            Status = status;
        }

        public int Status { get; private set; }
    }

    /// <summary>
    /// Holds the state, the tree operations and the blob files. Not thread-safe: callers lock on it.
    /// </summary>
    public class CloudStore
    {
        private readonly string _dir;
        private readonly string _statePath;
        private StoreState _state;
        private DateTime _last;

        public CloudStore(string dir, IEnumerable<KeyValuePair<string, string>> users)
        {
            _dir = dir;
            _statePath = Path.Combine(dir, "state.xml");
            Directory.CreateDirectory(Path.Combine(dir, "blobs"));
            Directory.CreateDirectory(Path.Combine(dir, "tmp"));
            if (File.Exists(_statePath))
            {
                using (FileStream f = File.OpenRead(_statePath))
                {
                    _state = (StoreState)new XmlSerializer(typeof(StoreState)).Deserialize(f);
                }
            }
            else
            {
                _state = new StoreState();
            }
            // XmlSerializer reads the stored UTC times back as local times: make them UTC again.
            _last = DateTime.MinValue;
            foreach (Repo r in _state.Accounts.SelectMany(a => a.Repositories))
            {
                r.LastModified = Utc(r.LastModified);
                UtcTree(r.Root);
                if (r.LastModified > _last)
                {
                    _last = r.LastModified;
                }
            }
            _state.Sessions.ForEach(x => x.Expires = Utc(x.Expires));
            _state.Accounts.SelectMany(a => a.Playlists).ToList().ForEach(p => p.Created = Utc(p.Created));
            foreach (KeyValuePair<string, string> u in users)
            {
                if (FindAccountByName(u.Key) == null)
                {
                    _state.Accounts.Add(new Account { Uid = UidFor(u.Key), Name = u.Key });
                }
            }
            Save();
        }

        public StoreState State
        {
            get { return _state; }
        }

        public string TempDirectory
        {
            get { return Path.Combine(_dir, "tmp"); }
        }

        /// <summary>
        /// The uid (and lcid) of an account name: stable, URL-safe, without spaces.
        /// </summary>
        public static string UidFor(string accountName)
        {
            return "u" + Hex(Sha256(Encoding.UTF8.GetBytes(accountName.ToLowerInvariant()))).Substring(0, 15);
        }

        private static DateTime Utc(DateTime d)
        {
            return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        private static void UtcTree(Node n)
        {
            n.VersionCreated = Utc(n.VersionCreated);
            n.Children.ForEach(UtcTree);
        }

        public void Save()
        {
            string tmp = _statePath + ".tmp";
            using (FileStream f = File.Create(tmp))
            {
                new XmlSerializer(typeof(StoreState)).Serialize(f, _state);
            }
            if (File.Exists(_statePath))
            {
                File.Delete(_statePath);
            }
            File.Move(tmp, _statePath);
        }

        /// <summary>
        /// A UTC time in whole milliseconds, later than every time handed out before, so each
        /// change advances versionCreated and lastModified.
        /// </summary>
        public DateTime Tick()
        {
            DateTime now = DateTime.UtcNow;
            now = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
            if (now <= _last)
            {
                now = _last.AddMilliseconds(1);
            }
            _last = now;
            return now;
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        public Account FindAccountByName(string name)
        {
            return _state.Accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The account a URI names, by uid or by account name.</summary>
        public Account FindAccount(string uidOrName)
        {
            return _state.Accounts.FirstOrDefault(a => a.Uid == uidOrName) ?? FindAccountByName(uidOrName);
        }

        public Repo FindRepo(Account a, string name)
        {
            return a.Repositories.FirstOrDefault(r => r.Name == name);
        }

        /// <summary>Bytes of the live (not deleted) files below a node.</summary>
        public static long LiveSize(Node n)
        {
            if (n.Deleted)
            {
                return 0;
            }
            if (!n.IsFolder)
            {
                return n.Size;
            }
            long total = 0;
            foreach (Node c in n.Children)
            {
                total += LiveSize(c);
            }
            return total;
        }

        /// <summary>Bytes the user stores: live files of all repositories.</summary>
        public static long Usage(Account a)
        {
            return a.Repositories.Sum(r => LiveSize(r.Root));
        }

        #region Paths

        /// <summary>"", "/", "//a/b/" and "a/b" become "/", "/", "/a/b", "/a/b".</summary>
        public static string Norm(string path)
        {
            string[] parts = Split(path);
            return "/" + string.Join("/", parts);
        }

        public static string[] Split(string path)
        {
            return (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string Parent(string path)
        {
            string[] parts = Split(path);
            return "/" + string.Join("/", parts.Take(Math.Max(0, parts.Length - 1)));
        }

        public static string Leaf(string path)
        {
            string[] parts = Split(path);
            return parts.Length == 0 ? "/" : parts[parts.Length - 1];
        }

        public static string Join(string parent, string name)
        {
            return Norm(Norm(parent) + "/" + name);
        }

        #endregion

        #region Tree

        /// <summary>The node at a path, deleted or not; null when absent.</summary>
        public Node Find(Repo r, string path)
        {
            Node n = r.Root;
            foreach (string part in Split(path))
            {
                if (!n.IsFolder)
                {
                    return null;
                }
                n = n.Children.FirstOrDefault(c => c.Name == part);
                if (n == null)
                {
                    return null;
                }
            }
            return n;
        }

        /// <summary>
        /// The live folder at a path, creating (or restoring from trash) the folders on the way.
        /// </summary>
        public Node EnsureFolder(Repo r, string path, DateTime now)
        {
            Node n = r.Root;
            foreach (string part in Split(path))
            {
                Node c = n.Children.FirstOrDefault(x => x.Name == part);
                if (c != null && !c.IsFolder && !c.Deleted)
                {
                    throw new ServiceException(400, "a file is in the way: " + part);
                }
                if (c != null && !c.IsFolder)
                {
                    n.Children.Remove(c);
                    c = null;
                }
                if (c == null)
                {
                    c = new Node { Name = part, IsFolder = true, VersionCreated = now };
                    n.Children.Add(c);
                }
                else if (c.Deleted)
                {
                    c.Deleted = false;
                    c.VersionCreated = now;
                }
                n = c;
            }
            return n;
        }

        /// <summary>
        /// Stamps the folders from the root down to the given folder and the repository with now,
        /// so the client's walker sees the change.
        /// </summary>
        public void Touch(Repo r, string folderPath, DateTime now)
        {
            Node n = r.Root;
            n.VersionCreated = now;
            foreach (string part in Split(folderPath))
            {
                n = n.Children.FirstOrDefault(c => c.Name == part && c.IsFolder);
                if (n == null)
                {
                    break;
                }
                n.VersionCreated = now;
            }
            r.LastModified = now;
        }

        /// <summary>Stamps a node and everything below it.</summary>
        public static void StampTree(Node n, DateTime now, bool deleted)
        {
            n.VersionCreated = now;
            if (deleted)
            {
                n.Deleted = true;
            }
            foreach (Node c in n.Children)
            {
                StampTree(c, now, deleted);
            }
        }

        public Repo CreateRepo(Account a, string name)
        {
            DateTime now = Tick();
            Repo r = new Repo
            {
                Name = name,
                LastModified = now,
                Root = new Node { Name = "/", IsFolder = true, VersionCreated = now }
            };
            a.Repositories.Add(r);
            return r;
        }

        /// <summary>
        /// Creates or replaces the file at parentPath/name with the given content.
        /// </summary>
        public Node PutFile(Account a, Repo r, string parentPath, string name, Blob blob, string contentType, List<CustomAttr> custom, long quota)
        {
            string path = Join(parentPath, name);
            if (Split(path).Length == 0)
            {
                throw new ServiceException(400, "no file name");
            }
            Node existing = Find(r, path);
            if (existing != null && existing.IsFolder && !existing.Deleted)
            {
                throw new ServiceException(400, "a folder is in the way: " + path);
            }
            long replaced = (existing != null && !existing.IsFolder && !existing.Deleted) ? existing.Size : 0;
            if (Usage(a) - replaced + blob.Size > quota)
            {
                throw new ServiceException(413, "quota exceeded");
            }
            DateTime now = Tick();
            Node parent = EnsureFolder(r, Parent(path), now);
            Node n = parent.Children.FirstOrDefault(c => c.Name == Leaf(path));
            if (n == null || n.IsFolder)
            {
                parent.Children.Remove(n);
                n = new Node { Name = Leaf(path) };
                parent.Children.Add(n);
            }
            n.Deleted = false;
            if (n.Checksum != null)
            {
                n.Versions.Add(n.Checksum);
            }
            n.Checksum = blob.Checksum;
            n.Size = blob.Size;
            n.ContentType = contentType ?? "";
            n.Custom = custom ?? new List<CustomAttr>();
            n.VersionCreated = now;
            Touch(r, Parent(path), now);
            return n;
        }

        /// <summary>
        /// Moves (or copies, files only) the live node at source to destination, which may replace
        /// a file or a trashed item but not a live folder.
        /// </summary>
        public Node MoveOrCopy(Account a, Repo r, string source, string destination, bool copy, long quota)
        {
            source = Norm(source);
            destination = Norm(destination);
            Node n = Find(r, source);
            if (n == null || n.Deleted)
            {
                throw new ServiceException(404, "not found: " + source);
            }
            if (source == "/" || destination == "/" || destination.StartsWith(source + "/", StringComparison.Ordinal))
            {
                throw new ServiceException(400, "cannot move " + source + " to " + destination);
            }
            if (copy && n.IsFolder)
            {
                throw new ServiceException(400, "only files can be copied");
            }
            if (destination == source)
            {
                return n;
            }
            Node existing = Find(r, destination);
            if (existing != null && !existing.Deleted && (existing.IsFolder || n.IsFolder))
            {
                throw new ServiceException(400, "destination exists: " + destination);
            }
            if (copy && Usage(a) - (existing != null && !existing.Deleted ? existing.Size : 0) + n.Size > quota)
            {
                throw new ServiceException(413, "quota exceeded");
            }
            DateTime now = Tick();
            Node destParent = EnsureFolder(r, Parent(destination), now);
            destParent.Children.RemoveAll(c => c.Name == Leaf(destination));
            if (copy)
            {
                n = new Node
                {
                    IsFolder = false,
                    Checksum = n.Checksum,
                    Size = n.Size,
                    ContentType = n.ContentType,
                    Custom = n.Custom.Select(c => new CustomAttr { Name = c.Name, Value = c.Value }).ToList()
                };
            }
            else
            {
                Find(r, Parent(source)).Children.Remove(n);
                Touch(r, Parent(source), now);
            }
            n.Name = Leaf(destination);
            StampTree(n, now, false);
            destParent.Children.Add(n);
            Touch(r, Parent(destination), now);
            return n;
        }

        /// <summary>
        /// Deletes the file or folder at path: purge removes it, otherwise it stays marked deleted.
        /// </summary>
        public void Delete(Repo r, string path, bool folder, bool purge)
        {
            path = Norm(path);
            Node n = Find(r, path);
            if (n == null || n.IsFolder != folder || (n.Deleted && !purge))
            {
                throw new ServiceException(404, "not found: " + path);
            }
            if (path == "/")
            {
                throw new ServiceException(400, "cannot delete the root");
            }
            DateTime now = Tick();
            if (purge)
            {
                Find(r, Parent(path)).Children.Remove(n);
            }
            else
            {
                StampTree(n, now, true);
            }
            Touch(r, Parent(path), now);
        }

        #endregion

        #region Blobs

        public Blob FindBlobByToken(string token)
        {
            return _state.Blobs.FirstOrDefault(b => b.Token == token);
        }

        public Blob FindBlobByChecksum(string checksum)
        {
            return _state.Blobs.FirstOrDefault(b => b.Checksum == checksum);
        }

        public string BlobPath(Blob b)
        {
            return Path.Combine(_dir, "blobs", b.Checksum);
        }

        /// <summary>Stores bytes (once per checksum) and records the user as holding them.</summary>
        public Blob AddBlob(byte[] data, string uid)
        {
            string tmp = Path.Combine(TempDirectory, NewId());
            File.WriteAllBytes(tmp, data);
            return AddBlobFile(tmp, uid);
        }

        /// <summary>Takes over a file written in the temp folder as a blob.</summary>
        public Blob AddBlobFile(string tmpFile, string uid)
        {
            string checksum;
            using (FileStream f = File.OpenRead(tmpFile))
            {
                checksum = Hex(SHA256.Create().ComputeHash(f));
            }
            Blob b = FindBlobByChecksum(checksum);
            if (b == null)
            {
                b = new Blob { Token = "ct" + NewId(), Checksum = checksum, Size = new FileInfo(tmpFile).Length };
                string target = BlobPath(b);
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(tmpFile, target);
                _state.Blobs.Add(b);
            }
            else
            {
                File.Delete(tmpFile);
            }
            if (!b.Owners.Contains(uid))
            {
                b.Owners.Add(uid);
            }
            return b;
        }

        /// <summary>Joins chunk blobs, in the order of the tokens, into one blob.</summary>
        public Blob Assemble(IEnumerable<string> tokens, string uid)
        {
            string tmp = Path.Combine(TempDirectory, NewId());
            using (FileStream output = File.Create(tmp))
            {
                foreach (string token in tokens)
                {
                    Blob chunk = FindBlobByToken(token.Trim());
                    if (chunk == null)
                    {
                        output.Close();
                        File.Delete(tmp);
                        throw new ServiceException(400, "unknown content token: " + token);
                    }
                    using (FileStream input = File.OpenRead(BlobPath(chunk)))
                    {
                        input.CopyTo(output);
                    }
                }
            }
            return AddBlobFile(tmp, uid);
        }

        #endregion

        public static byte[] Sha256(byte[] data)
        {
            return SHA256.Create().ComputeHash(data);
        }

        public static string Hex(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
