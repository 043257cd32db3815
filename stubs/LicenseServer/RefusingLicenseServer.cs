// Stand-in for the licence server: it listens on this machine only and refuses every key
// (valid false, activated false, an error text). It makes no licence that passes.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Base address, such as http://127.0.0.1:5123/, of the running server.</summary>
        public string BaseUrl { get; }

        public int RequestCount { get; private set; }

        public RefusingLicenseServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                RequestCount++;
                byte[] body = Encoding.UTF8.GetBytes(
                    "{\"valid\":false,\"activated\":false,\"error\":\"license_key not found.\",\"license_key\":null,\"instance\":null}");
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
