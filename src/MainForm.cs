using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bririlix
{
    sealed class MainForm : Form
    {
        readonly Settings settings;
        readonly Api api;
        readonly ListView apps = new ListView();
        readonly Button open = Ui.Primary("Open");
        readonly Label status = new Label();
        readonly LinkLabel update = new LinkLabel();
        readonly CheckBox autoStart = new CheckBox();
        /// <summary>
        /// Set true by the log-out link or by an unauthorized ticket response. FormClosing sets it
        /// back to false when the user cancels the close.
        /// </summary>
        public bool LoggedOut;

        public MainForm(Settings s, Api session)
        {
            settings = s;
            api = session;
            this.Text = "GarnoRo";
            this.Font = Ui.Body;
            this.BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 400);
            MinimumSize = new Size(440, 340);
            AutoScaleMode = AutoScaleMode.Dpi;
            Ui.SetIcon(this);

            var hello = new Label
            {
                Text = "Welcome, " + api.FullName,
                Font = new Font("Segoe UI Semibold", 13f), AutoSize = true, Location = new Point(20, 16)
            };
            var logOut = new LinkLabel { Text = "Log out", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(448, 22) };
            // The flag is set before Close so that FormClosing can clear it if the close is
            // declined.
            logOut.LinkClicked += (sender, e) => { LoggedOut = true; Close(); };

            var icons = new ImageList { ImageSize = new Size(48, 48), ColorDepth = ColorDepth.Depth32Bit };
            // This is the only image, so FillApps gives every item image index 0.
            icons.Images.Add(SystemIcons.Application.ToBitmap()); // generic icon for published apps
            apps.SetBounds(20, 56, 480, 240);
            apps.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            apps.View = View.LargeIcon;
            apps.LargeImageList = icons;
            apps.MultiSelect = false;
            apps.HideSelection = false;
            apps.BorderStyle = BorderStyle.FixedSingle;
            apps.ShowItemToolTips = true;
            // Double-click and the Open button both call OpenSelected. Its apps.Enabled guard
            // stops a second open while one is still running.
            apps.ItemActivate += async (sender, e) => await OpenSelected();
            apps.SelectedIndexChanged += (sender, e) => open.Enabled = apps.SelectedItems.Count == 1;

            open.SetBounds(400, 308, 100, 36);
            open.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            open.Enabled = false;
            open.Click += async (sender, e) => await OpenSelected();

            status.SetBounds(20, 308, 370, 40);
            status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            status.ForeColor = Ui.Muted;

            update.AutoSize = true;
            update.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            update.Location = new Point(250, 374);
            update.Font = new Font("Segoe UI", 8.5f);
            update.Visible = false;
            update.LinkClicked += (sender, e) => Process.Start(api.DownloadPageUrl);

            autoStart.Text = "Start Bririlix when Windows starts";
            autoStart.AutoSize = true;
            autoStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            autoStart.Location = new Point(20, 370);
            autoStart.Font = new Font("Segoe UI", 8.5f);
            autoStart.ForeColor = Ui.Muted;
            // If reading the current setting throws, the box stays unchecked.
            try { autoStart.Checked = AutoStart.Enabled; } catch (Exception) { }
            autoStart.CheckedChanged += (sender, e) =>
            {
                try { AutoStart.Set(autoStart.Checked); }
                catch (Exception ex) { Log.Write("Auto-start could not be changed: " + ex.Message); }
            };

            Controls.AddRange(new Control[] { hello, logOut, apps, open, status, autoStart, update });
            // Filled once here from api.Apps; nothing else in the form refills it.
            FillApps();
            //See whether a newer version is out, without slowing the window down
            Shown += async (sender, e) => await CheckUpdate();

            // close tunnels that have been idle for more than two minutes
            housekeeping.Interval = 30000;
            // Runs on the UI thread every 30 seconds and walks the list backwards so RemoveAt does
            // not skip entries. A tunnel idle with zero connections is closed between 2 and 2.5
            // minutes after it went idle.
            housekeeping.Tick += (sender, e) =>
            {
                for (int i = tunnels.Count - 1; i >= 0; i--)
                {
                    if (tunnels[i].Connections == 0 && tunnels[i].IdleSinceUtc < DateTime.UtcNow.AddMinutes(-2))
                    {
                        tunnels[i].Dispose();
                        tunnels.RemoveAt(i);
                    }
                }
            };
            housekeeping.Start();

            // Only tunnels with at least one live connection count as busy. If the user answers
            // anything but Yes, the close is cancelled and LoggedOut is cleared, so a pending
            // log-out does not stand.
            FormClosing += (sender, e) =>
            {
                int busy = 0;
                foreach (Tunnel t in tunnels) busy += t.Connections > 0 ? 1 : 0;
                if (busy > 0 && MessageBox.Show(this,
                        "An application is still open through Bririlix. Closing Bririlix will disconnect it.\n\nClose anyway?",
                        "Bririlix", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    LoggedOut = false;
                }
            };
            // Runs only after the close was accepted: it stops the timer first, then disposes
            // every remaining tunnel.
            FormClosed += (sender, e) =>
            {
                housekeeping.Stop();
                foreach (Tunnel t in tunnels) t.Dispose();
                tunnels.Clear();
            };
        }

        void FillApps()
        {
            apps.Items.Clear();
            foreach (AppInfo a in api.Apps)
            {
                // OpenSelected reads the AppInfo back from Tag. The server name appears as the
                // tooltip.
                var item = new ListViewItem(a.Name, 0) { Tag = a };
                item.ToolTipText = a.Server;
                apps.Items.Add(item);
            }
            status.Text = api.Apps.Count == 0
                ? "No applications are assigned to you yet. Contact your administrator."
                : "Double-click an application to open it. Exports are saved in Documents\\Bririlix.";
            if (apps.Items.Count == 1) apps.Items[0].Selected = true; // the usual case: one app, one click less
        }

        async Task OpenSelected()
        {
            // Needs exactly one selected item. A disabled list means an open is already in
            // progress.
            if (apps.SelectedItems.Count != 1 || !apps.Enabled) return;
            var app = (AppInfo)apps.SelectedItems[0].Tag;
            // Both controls stay disabled until the end of the method, whichever way it exits.
            apps.Enabled = open.Enabled = false;
            status.ForeColor = Ui.Muted;
            status.Text = "Opening " + app.Name + "...";
            try
            {
                // The network call runs off the UI thread, and the await resumes on the UI thread
                // so the controls can be updated.
                var ticket = await Task.Run(() => api.RequestTicket(app.Id));
                string host = Json.Str(Json.Obj(ticket, "connect"), "host", "");
                // If the ticket has no connect.port, port 3389 is used; a missing host gives an
                // empty string.
                int port = Json.Int(Json.Obj(ticket, "connect"), "port", 3389);

                if (Json.Has(ticket, "relay"))
                {
                    Tunnel t = await Task.Run(() => Tunnel.Open(ticket));
                    // If the window closed meanwhile, its close handler has already run.
                    if (IsDisposed) { t.Dispose(); return; }
                    // Once the tunnel is in this list, the housekeeping timer and the close
                    // handler are responsible for disposing it.
                    tunnels.Add(t);
                    host = "127.0.0.1";
                    port = t.Port;
                }

                Launcher.Launch(ticket, settings, host, port);
                status.Text = app.Name + " is starting in its own window.";
            }
            catch (GatewayException ex)
            {
                status.ForeColor = Color.FromArgb(180, 35, 24);
                status.Text = ex.Message;
                // An unauthorized response shows a message and tries to close as a log-out. If
                // busy tunnels make the user decline, LoggedOut is false again and the code falls
                // through to re-enable the controls.
                if (ex.Code == "unauthorized")
                {
                    MessageBox.Show(this, ex.Message, "Bririlix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    LoggedOut = true;
                    Close();
                    if (LoggedOut) return; // FormClosing clears it when the close is declined
                }
            }
            catch (Exception ex)
            {
                Log.Write("Open failed: " + ex.Message);
                status.ForeColor = Color.FromArgb(180, 35, 24);
                status.Text = "The application could not be opened. Try again.";
            }
            // Reached after success, after a handled error, or after a declined close. The Open
            // button follows the current selection.
            apps.Enabled = true;
            open.Enabled = apps.SelectedItems.Count == 1;
        }

        /// <summary>
        /// Touched only from UI-thread code: open, the timer tick and the close handlers.
        /// </summary>
        readonly List<Tunnel> tunnels = new List<Tunnel>();
        /// <summary>
        /// This is the Windows Forms timer, so Tick fires on the UI thread.
        /// </summary>
        readonly Timer housekeeping = new Timer();

        /// <summary>
        /// Started from Shown, so the window appears before the check finishes. Any failure is only
        /// logged, and the link stays hidden.
        /// </summary>
        async Task CheckUpdate()
        {
            try
            {
                var info = await Task.Run(() => api.CheckUpdate());
                if (Json.Bool(info, "update_available", false))
                {
                    // If "latest" is missing, the version text is empty.
                    update.Text = "Version " + Json.Str(info, "latest", "") + " is available. Click to download.";
                    update.Visible = true;
                }
            }
            catch (Exception ex) { Log.Write("Update check failed: " + ex.Message); }
        }
    }
}
