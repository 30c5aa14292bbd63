/*
 * Serves one fixed body for any path on a free loopback port until disposed, for tests that need a
 * health or download endpoint.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZenvoVia.Tests
{
    /// <summary>
    /// An HTTP listener on a free loopback port that answers every request with the same body.
    /// </summary>
    sealed class ReplyServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        internal readonly string Url = "http://127.0.0.1:" + FreePort();

        internal ReplyServer(byte[] body)
        {
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // Requests are answered one at a time on a pool thread; closing the listener makes
            // GetContext throw, and the catch then ends the loop quietly.
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Binding port 0 lets the system choose a free port, which is read back and released so
        /// the HttpListener can take it.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
