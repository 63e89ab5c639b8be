/*
 * Local relay for an app ticket that listens on a free loopback port. Each connection accepted
 * there is joined to the ticket's relay host after the relay token and a newline are sent.
 * Connections run through Carry independently and are tracked in live for counting and closing;
 * each one that ends refreshes IdleSinceUtc. Dispose stops the listener, which ends the accept
 * loop, and closes the open connections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Bririlix
{
    sealed class Tunnel : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which is read back through Port after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<TcpClient> live = new List<TcpClient>();
        readonly Dictionary<string, object> relay;

        Tunnel(Dictionary<string, object> ticket)
        {
            relay = Json.Obj(ticket, "relay");
            listener.Start();
            Accept();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public int Connections => live.Count;
        public DateTime IdleSinceUtc { get; private set; } = DateTime.UtcNow;

        public static Tunnel Open(Dictionary<string, object> ticket) => new Tunnel(ticket);

        async void Accept()
        {
            try
            {
                while (true) Carry(await listener.AcceptTcpClientAsync());
            }
            catch (Exception) { } // Dispose stopped the listener
        }

        async void Carry(TcpClient local)
        {
            lock (live) live.Add(local);
            try
            {
                using (local)
                using (var far = new TcpClient())
                {
                    await far.ConnectAsync(Json.Str(relay, "host", ""), Json.Int(relay, "port", 0));
                    // The token line goes out before any forwarded bytes, so the relay sees it
                    // first.
                    var line = Encoding.UTF8.GetBytes(Json.Str(relay, "token", "") + "\n");
                    await far.GetStream().WriteAsync(line, 0, line.Length);
                    // Either side closing ends the connection.
                    await Task.WhenAny(local.GetStream().CopyToAsync(far.GetStream()), far.GetStream().CopyToAsync(local.GetStream()));
                }
            }
            catch (Exception ex) { Log.Write("Tunnel: " + ex.Message); }
            lock (live)
            {
                live.Remove(local);
                IdleSinceUtc = DateTime.UtcNow;
            }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (live) foreach (TcpClient c in live) c.Close();
        }
    }
}
