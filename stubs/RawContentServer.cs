// Stand-in for GitHub's raw content server (raw.githubusercontent.com), which cannot be reached here.
// It serves the files of a local folder on 127.0.0.1 and a free port: the URL path is the path
// below that folder, and a missing file answers 404. Point GitHubManifestRepository.UserContentHostUri
// at its Uri.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NORSANEX.Manifests.Stubs
{
    public sealed class RawContentServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string rootFolder;

        public Uri Uri { get; }

        public RawContentServer(string rootFolder)
        {
            this.rootFolder = rootFolder;
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();

            Uri = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(Uri.AbsoluteUri);
            listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (listener.IsListening is false)
                {
                    return;
                }

                string path = Path.Combine(rootFolder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] content = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = content.Length;
                    await context.Response.OutputStream.WriteAsync(content, 0, content.Length);
                }
                else
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
