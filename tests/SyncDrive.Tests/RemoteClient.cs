using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SyncDrive.Tests
{
    /// <summary>
    /// Another client of the cloud service (as curl would be): signs in and changes or reads the
    /// sync repository (or reads another repository) over HTTP.
    /// </summary>
    public class RemoteClient
    {
        private readonly string _repositories;
        private readonly string _api;
        private readonly string _cookie;
        private readonly string _user;

        public RemoteClient(string baseUrl, string user, string password)
        {
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            string reply = client.UploadString(baseUrl + "auth/token", "client_id=" + user + "&client_secret=" + password + "&grant_type=x&tenant_id=ie");
            _cookie = client.ResponseHeaders["Set-Cookie"].Split(';')[0];
            int start = reply.IndexOf("\"lcid\":\"") + 8;
            _user = reply.Substring(start, reply.IndexOf('"', start) - start);
            _repositories = baseUrl + "dv/api/user/" + _user + "/repository/";
            _api = _repositories + "SyncDrive/";
        }

        public byte[] Download(string path, string repository = "SyncDrive")
        {
            try
            {
                return Client().DownloadData(_repositories + repository + "/file/content?path=" + Uri.EscapeDataString(path));
            }
            catch (WebException)
            {
                return null;
            }
        }

        public void Upload(string folder, string name, byte[] bytes)
        {
            string checksum = Checksum(bytes);
            string boundary = Guid.NewGuid().ToString();
            string xml = "<files xmlns=\"http://dv.jalvaria.com/ns/1.0\"><file><name>" + name + "</name><parentPath>" + folder
                + "</parentPath><checksum>" + checksum + "</checksum><size>" + bytes.Length + "</size></file></files>";
            MemoryStream body = new MemoryStream();
            Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"files\"; filename=\"files\"\r\n\r\n" + xml + "\r\n--" + boundary
                + "\r\nContent-Disposition: form-data; name=\"" + checksum + "\"; filename=\"" + name + "\"\r\n\r\n");
            body.Write(bytes, 0, bytes.Length);
            Write(body, "\r\n--" + boundary + "--\r\n");
            WebClient client = Client();
            client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
            client.UploadData(_api + "file?asyncSupported=true", body.ToArray());
        }

        public void Delete(string path)
        {
            Client().UploadString(_api + "file?path=" + Uri.EscapeDataString(path) + "&purge=false", "DELETE", "");
        }

        /// <summary>
        /// The service's checksum of the bytes (also the versionUid of a file that held them).
        /// </summary>
        public static string Checksum(byte[] bytes)
        {
            return BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        private WebClient Client()
        {
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Cookie] = _cookie;
            return client;
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
