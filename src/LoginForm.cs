/*
 * Sign-in window that prefills the server and user from saved settings and checks that all three
 * fields are filled. It then runs Api.Login off the UI thread. On success it saves the server and
 * user, stores the session and closes, which lets Program open the main window.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bririlix
{
    sealed class LoginForm : Form
    {
        readonly TextBox server = new TextBox(), user = new TextBox(), password = new TextBox { UseSystemPasswordChar = true };
        readonly Button signIn = Ui.Primary("Sign in");
        readonly Label status = new Label { ForeColor = Ui.Muted };
        public Api Session;

        public LoginForm(Settings s)
        {
            Text = "Bririlix";
            Font = Ui.Body;
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 280);
            Ui.SetIcon(this);

            server.Text = s.Gateway;
            user.Text = s.UserName;
            int y = 16;
            // Each field takes 56 pixels, with the caption above the box, so rows start at y 16,
            // 72 and 128. The loop leaves y at 184 for the status label, which puts the button at
            // 228.
            foreach (var (caption, box) in new[] { ("Server address", server), ("User name", user), ("Password", password) })
            {
                Controls.Add(new Label { Text = caption, AutoSize = true, Location = new Point(20, y) });
                box.SetBounds(20, y + 20, 320, 24);
                Controls.Add(box);
                y += 56;
            }
            status.SetBounds(20, y, 320, 40);
            signIn.SetBounds(240, y + 44, 100, 32);
            signIn.Click += async (sender, e) => await SignIn(s);
            AcceptButton = signIn;
            Controls.AddRange(new Control[] { status, signIn });
        }

        async Task SignIn(Settings settings)
        {
            string gateway = server.Text, name = user.Text, secret = password.Text;
            if (gateway == "" || name == "" || secret == "")
            {
                status.Text = "Fill in all three fields.";
                return;
            }
            signIn.Enabled = false;
            try
            {
                // Login blocks on WebClient, so it runs on a worker thread. The await resumes on
                // the UI thread, which lets the following lines touch the controls and call Close.
                Session = await Task.Run(() => Api.Login(gateway, name, secret));
                settings.Gateway = gateway;
                settings.UserName = name;
                settings.Save();
                Close();
            }
            catch (GatewayException ex)
            {
                status.Text = ex.Message;
            }
            catch (Exception ex)
            {
                Log.Write("Sign-in failed: " + ex.Message);
                status.Text = "The server could not be reached.";
            }
            signIn.Enabled = true;
        }
    }
}
