// Stand-in for the cloud: a small HTTP server on 127.0.0.1 that serves a folder laid out as
// <owner>/<repo>/<branch>/<path> the way GitHub's contents API answers what the program asks
// through Octokit: GET [api/v3/]repos/{owner}/{repo}/contents/{path}?ref={branch} gives a folder's
// listing (JSON), or a file's raw content (what Octokit's raw media type asks for). What is
// missing answers 404 as GitHub does.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GitHubStandIn
{
    public sealed class CloudStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;

        /// <param name="root">the folder holding owner/repo/branch/...</param>
        /// <param name="port">0 takes a free port</param>
        public CloudStandIn(string root, int port = 0)
        {
            _root = Path.GetFullPath(root);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The API address to give the program (AppSetting.CloudApiAddress).</summary>
        public string Address { get; }

        public void Dispose() => _listener.Close();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                try { Answer(context); }
                catch { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var segments = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/').Split('/').ToList();
            if (segments.Count >= 2 && segments[0] == "api" && segments[1] == "v3") segments.RemoveRange(0, 2);
            // A request without ref is served from the "main" folder, while GitHub falls back to
            // the repository's default branch.
            string branch = context.Request.QueryString["ref"] ?? "main";

            if (segments.Count < 4 || segments[0] != "repos" || segments[3] != "contents" || segments.Skip(4).Contains(".."))
            {
                Reply(context, 404, new { message = "Not Found" });
                return;
            }
            string owner = segments[1], repo = segments[2], path = string.Join("/", segments.Skip(4));
            string local = Path.Combine(new[] { _root, owner, repo, branch }.Concat(segments.Skip(4)).ToArray());

            if (Directory.Exists(local))
            {
                var entries = Directory.EnumerateFileSystemEntries(local).OrderBy(e => e, StringComparer.Ordinal)
                    .Select(e => Describe(context, owner, repo, branch, (path.Length > 0 ? path + "/" : "") + Path.GetFileName(e), e));
                Reply(context, 200, entries.ToArray());
            }
            else if (File.Exists(local))
            {
                // A file always comes back as raw bytes, whatever media type the request asks for;
                // GitHub returns raw content only for the raw media type and JSON metadata
                // otherwise.
                var data = File.ReadAllBytes(local);
                context.Response.ContentType = "application/octet-stream";
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            else
                Reply(context, 404, new { message = "Not Found" });
        }

        private static object Describe(HttpListenerContext context, string owner, string repo, string branch, string path, string local)
        {
            bool isFile = File.Exists(local);
            var data = isFile ? File.ReadAllBytes(local) : Array.Empty<byte>();
            string url = $"http://{context.Request.Url.Authority}/repos/{owner}/{repo}/contents/{path}?ref={branch}";
            // Here sha is a plain SHA-1 of the file's bytes, and of no bytes for a folder, whereas
            // GitHub gives the git object id; url, html_url and git_url all carry the same API
            // address.
            return new
            {
                name = Path.GetFileName(local),
                path,
                sha = Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant(),
                size = data.Length,
                type = isFile ? "file" : "dir",
                url,
                html_url = url,
                git_url = url,
                download_url = isFile ? url : null,
            };
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.OutputStream.Write(json, 0, json.Length);
        }
    }
}
