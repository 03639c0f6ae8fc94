// Stand-in for Google's sign-in and Drive v2 servers, which these machines cannot reach.
// Sign-in is a plain stand-in: the auth page answers at once with a redirect carrying a fresh code,
// the token endpoint trades a code or a refresh token for a fresh access token, and userinfo gives
// a fixed test address. Drive is a real small store in memory: list by parent and trashed, get,
// folder insert, resumable upload, download with Range, permission insert. Drive calls need an
// access token this server issued; a test can have it cut off the next request to a path. Start:
// GoogleDriveServer.exe PORT (listens on 127.0.0.1).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Google.Apis.Drive.v2.Data;
using Newtonsoft.Json;
using File = Google.Apis.Drive.v2.Data.File;

namespace GoogleDriveServer
{
    public sealed class DriveServer : IDisposable
    {
        public const string UserEmail = "drive.user@example.com";
        private const string FolderType = "application/vnd.google-apps.folder";

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _storeLock = new object();
        private readonly Dictionary<string, File> _files = new Dictionary<string, File>();
        private readonly Dictionary<string, byte[]> _contents = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, (File Meta, MemoryStream Received)> _uploads = new Dictionary<string, (File, MemoryStream)>();
        private readonly HashSet<string> _codes = new HashSet<string>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();

        public DriveServer(int port)
        {
            Root = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string Root { get; }
        /// <summary>How many entries a list answers with before it gives a next page token.</summary>
        public int PageSize { get; set; } = 100;
        /// <summary>When set, inserts are refused as for an account without write access.</summary>
        public bool ReadOnly { get; set; }
        /// <summary>The path (as "token") of the next request to cut off unanswered, as a network failure would.</summary>
        public string DropNextRequestTo { get; set; }

        public static void Main(string[] args)
        {
            using (var server = new DriveServer(int.Parse(args[0])))
            {
                Console.WriteLine($"Google sign-in and Drive stand-in listening on {server.Root}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var body = new MemoryStream();
                // The client compresses request bodies unless told not to.
                (context.Request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress) : context.Request.InputStream).CopyTo(body);
                lock (_storeLock)
                {
                    Route(context.Request, body.ToArray(), response);
                }
            }
            catch (Exception e)
            {
                // An error reply here carries the full exception text as its message, which
                // Google's servers do not send.
                Reply(response, 500, new { error = new { code = 500, message = e.ToString() } });
            }
            finally
            {
                response.Close();
            }
        }

        private void Route(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath.Trim('/');
            var query = request.QueryString;
            var method = request.HttpMethod;
            if (path == DropNextRequestTo)
            {
                DropNextRequestTo = null;
                // A body is promised, then the connection is cut before any of it comes.
                response.ContentLength64 = 1;
                response.Abort();
                return;
            }

            if (path == "o/oauth2/auth")
            {
                // Only the code goes back on the redirect. A state parameter is not echoed back as
                // Google echoes it, and the client id, scope and redirect address go unchecked.
                response.Redirect(query["redirect_uri"] + "?code=" + Issue(_codes));
                return;
            }
            if (path == "token")
            {
                // The client id, secret and redirect address in the form are ignored, whereas
                // Google's token endpoint refuses a grant whose client does not match.
                GrantTokens(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)), response);
                return;
            }
            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !_accessTokens.Contains(authorization.Substring("Bearer ".Length)))
            {
                Reply(response, 401, new { error = new { code = 401, message = "Invalid Credentials" } });
                return;
            }

            var segments = path.Split('/');
            if (path == "oauth2/v2/userinfo")
            {
                Reply(response, 200, new { email = UserEmail });
            }
            else if (path == "drive/v2/files" && method == "GET")
            {
                List(query["q"] ?? "", query["pageToken"], response);
            }
            else if (path == "drive/v2/files" && method == "POST")
            {
                Insert(JsonConvert.DeserializeObject<File>(Encoding.UTF8.GetString(body)), new byte[0], response);
            }
            else if (path == "upload/drive/v2/files" && method == "POST")
            {
                var uploadId = Issue();
                _uploads[uploadId] = (JsonConvert.DeserializeObject<File>(Encoding.UTF8.GetString(body)) ?? new File(), new MemoryStream());
                _uploads[uploadId].Meta.MimeType = _uploads[uploadId].Meta.MimeType ?? request.Headers["X-Upload-Content-Type"];
                response.AddHeader("Location", Root + "upload/drive/v2/files?uploadType=resumable&upload_id=" + uploadId);
                Reply(response, 200, null);
            }
            else if (path == "upload/drive/v2/files" && method == "PUT" && _uploads.ContainsKey(query["upload_id"] ?? ""))
            {
                ReceivePiece(query["upload_id"], request.Headers["Content-Range"] ?? "", body, response);
            }
            else if (segments.Length == 4 && segments[2] == "files" && method == "GET")
            {
                Get(segments[3], (query["alt"] ?? "").Split(',').Contains("media"), request.Headers["Range"], response);
            }
            else if (segments.Length == 5 && segments[4] == "permissions" && method == "POST" && _files.ContainsKey(segments[3]))
            {
                _files[segments[3]].Shared = true;
                var permission = JsonConvert.DeserializeObject<Permission>(Encoding.UTF8.GetString(body));
                permission.Id = permission.Type == "anyone" ? (permission.WithLink == true ? "anyoneWithLink" : "anyone") : Issue();
                Reply(response, 200, permission);
            }
            else
            {
                Reply(response, 404, new { error = new { code = 404, message = "Not Found" } });
            }
        }

        private void GrantTokens(System.Collections.Specialized.NameValueCollection form, HttpListenerResponse response)
        {
            var grantType = form["grant_type"];
            if (grantType == "authorization_code" && _codes.Remove(form["code"] ?? ""))
            {
                // The reply says the token lasts 3600 seconds, but this server never drops an
                // access token it has issued, unlike Google, whose tokens stop working once they
                // expire. Expiry can only be tested on the client side.
                Reply(response, 200, new { access_token = Issue(_accessTokens), refresh_token = Issue(_refreshTokens), expires_in = 3600, token_type = "Bearer" });
            }
            else if (grantType == "refresh_token" && _refreshTokens.Contains(form["refresh_token"] ?? ""))
            {
                Reply(response, 200, new { access_token = Issue(_accessTokens), expires_in = 3600, token_type = "Bearer" });
            }
            else
            {
                Reply(response, 400, new { error = "invalid_grant" });
            }
        }

        /// <summary>Understands "'ID' in parents" and "trashed = false", joined by "and".</summary>
        private void List(string q, string pageToken, HttpListenerResponse response)
        {
            var parent = Regex.Match(q, @"'([^']*)' in parents");
            var matches = _files.Values
                .Where(file => !parent.Success || file.Parents.Any(reference => reference.Id == parent.Groups[1].Value))
                .Where(file => !q.Contains("trashed = false") || file.Labels.Trashed != true)
                .ToList();
            // The page token is just the decimal offset of the next entry, where Drive gives an
            // opaque token. With PageSize 100 and 250 matches, pages start at 0, 100 and 200, and
            // the last page has no token. A client's maxResults is ignored.
            var start = int.TryParse(pageToken, out var offset) ? offset : 0;
            Reply(response, 200, new FileList
            {
                Items = matches.Skip(start).Take(PageSize).ToList(),
                NextPageToken = start + PageSize < matches.Count ? (start + PageSize).ToString() : null
            });
        }

        private void Get(string id, bool media, string range, HttpListenerResponse response)
        {
            if (id == "root")
            {
                // The id given back for root here is the alias itself; Drive answers with the root
                // folder's own id.
                Reply(response, 200, new File { Id = "root", Title = "My Drive", MimeType = FolderType, Labels = new File.LabelsData { Trashed = false } });
                return;
            }
            if (!_files.TryGetValue(id, out var file))
            {
                Reply(response, 404, new { error = new { code = 404, message = "File not found: " + id } });
                return;
            }
            if (!media)
            {
                Reply(response, 200, file);
                return;
            }

            var content = _contents[id];
            var requested = Regex.Match(range ?? "", @"bytes=(\d+)-(\d*)");
            response.ContentType = file.MimeType;
            if (requested.Success && content.Length > 0)
            {
                var from = long.Parse(requested.Groups[1].Value);
                var to = Math.Min(requested.Groups[2].Value == "" ? content.Length - 1 : long.Parse(requested.Groups[2].Value), content.Length - 1);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{to}/{content.Length}");
                response.OutputStream.Write(content, (int)from, (int)(to - from + 1));
            }
            else
            {
                response.OutputStream.Write(content, 0, content.Length);
            }
        }

        private void Insert(File meta, byte[] content, HttpListenerResponse response)
        {
            if (ReadOnly)
            {
                Reply(response, 403, new { error = new { code = 403, message = "The user does not have sufficient permissions." } });
                return;
            }
            var id = Issue();
            meta.Id = id;
            meta.MimeType = meta.MimeType ?? "application/octet-stream";
            meta.Parents = meta.Parents?.Count > 0 ? meta.Parents : new List<ParentReference> { new ParentReference { Id = "root" } };
            meta.Labels = new File.LabelsData { Trashed = meta.Labels?.Trashed ?? false };
            meta.Shared = false;
            meta.ModifiedDate = DateTime.UtcNow;
            meta.AlternateLink = Root + "file/d/" + id + "/view";
            if (meta.MimeType != FolderType)
            {
                meta.FileSize = content.Length;
                meta.DownloadUrl = Root + "drive/v2/files/" + id + "?alt=media";
            }
            _files[id] = meta;
            _contents[id] = content;
            Reply(response, 200, meta);
        }

        /// <summary>
        /// A piece "bytes FROM-TO/TOTAL" (TOTAL may be "*") or a status query "bytes */TOTAL". The
        /// answer is 308 with the range received so far, or the new file once all has come.
        /// </summary>
        private void ReceivePiece(string uploadId, string contentRange, byte[] body, HttpListenerResponse response)
        {
            var upload = _uploads[uploadId];
            var piece = Regex.Match(contentRange, @"bytes (\d+)-\d+/");
            if (piece.Success && long.Parse(piece.Groups[1].Value) == upload.Received.Length)
            {
                upload.Received.Write(body, 0, body.Length);
            }
            var total = Regex.Match(contentRange, @"/(\d+)$");
            if (total.Success && long.Parse(total.Groups[1].Value) == upload.Received.Length)
            {
                _uploads.Remove(uploadId);
                Insert(upload.Meta, upload.Received.ToArray(), response);
                return;
            }
            if (upload.Received.Length > 0)
            {
                response.AddHeader("Range", $"bytes=0-{upload.Received.Length - 1}");
            }
            Reply(response, 308, null);
        }

        private static string Issue(HashSet<string> issued = null)
        {
            var value = Guid.NewGuid().ToString("N");
            issued?.Add(value);
            return value;
        }

        private static void Reply(HttpListenerResponse response, int status, object body)
        {
            response.StatusCode = status;
            if (body == null)
            {
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            response.ContentType = "application/json; charset=UTF-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
