/*
 * xUnit tests that run against a stub gateway process started for each test on a free port. They
 * check Json fallbacks; login, update and session errors through Api; opening apps through
 * MainForm; and the autostart registry value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Bririlix
{
    public sealed class Tests : IDisposable
    {
        readonly int port;
        readonly Process gateway;

        // The README's test command puts stubs/ on PATH.
        public Tests()
        {
            // Binding to port 0 and then stopping finds a port that is free at that moment, and
            // the stub is told to use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            gateway = Process.Start(new ProcessStartInfo("gateway.py", "" + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // The first line the stub prints is taken as the sign that it is listening, so the
            // tests don't race its start.
            gateway.StandardOutput.ReadLine(); // once it listens
        }

        string url => "http://127.0.0.1:" + port;

        public void Dispose() => gateway.Kill();

        [Fact]
        public void JsonFallbacks()
        {
            var ticket = Json.Parse("{\"connect\":{}}");
            Assert.Equal(3389, Json.Int(Json.Obj(ticket, "connect"), "port", 3389));
            Assert.Equal("", Json.Str(Json.Obj(ticket, "relay"), "host", ""));
        }

        [Fact]
        public void Gateway()
        {
            var first = Api.Login(url, "alice", "alice");
            Assert.Equal(new[] { "Calculator", "Ledger" }, first.Apps.Select(a => a.Name));
            Assert.True(Json.Bool(first.CheckUpdate(), "update_available", false));
            Assert.Equal("bad_login", Assert.Throws<GatewayException>(() => Api.Login(url, "alice", "bob")).Code);
            // The test expects a second login for the same user to invalidate the first session's
            // token, so first's ticket request is refused as unauthorized.
            Api.Login(url, "alice", "alice");
            Assert.Equal("unauthorized", Assert.Throws<GatewayException>(() => first.RequestTicket("calc")).Code);
        }

        // Opens it by MainForm's Open button; returns the .rdp file.
        string[] Open(string name)
        {
            var form = new MainForm(new Settings { UserName = "alice" }, Api.Login(url, "alice", "alice"));
            form.Show();
            form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true;
            form.Controls.OfType<Button>().Single().PerformClick();
            // Polls up to 100 times, 50 ms apart (about five seconds), pumping messages so the
            // form's async handlers can finish and show the starting label.
            for (int i = 0; !form.Controls.OfType<Label>().Any(l => l.Text == name + " is starting in its own window."); i++)
            {
                Assert.True(i < 100);
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return File.ReadAllLines(Path.GetTempPath() + "Bririlix.rdp");
        }

        [Fact]
        public void OpenDirect()
        {
            Assert.Equal(new[] { "full address:s:127.0.0.1:" + (port + 2), "username:s:alice", "remoteapplicationmode:i:1", "remoteapplicationprogram:s:||calc", "drivestoredirect:s:*" }, Open("Calculator"));
        }

        [Fact]
        public void OpenThroughRelay()
        {
            var tunnel = new TcpClient("127.0.0.1", int.Parse(Open("Ledger")[0].Substring(25))).GetStream();
            new StreamWriter(tunnel) { AutoFlush = true }.WriteLine("ping");
            Assert.Equal("ping", new StreamReader(tunnel).ReadLine());
        }

        [Fact]
        public void AutoStartSet()
        {
            AutoStart.Set(true);
            Assert.True(AutoStart.Enabled);
            AutoStart.Set(false);
            Assert.False(AutoStart.Enabled);
        }
    }
}
