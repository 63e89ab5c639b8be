/*
 * Entry point that alternates between the sign-in and main windows, reusing one Settings object.
 * Closing sign-in without a session, or the main window without logging out, ends the app.
 */
using System;
using System.Windows.Forms;

namespace Bririlix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            var settings = Settings.Load();
            // Logging out brings the sign-in window back.
            while (true)
            {
                var login = new LoginForm(settings);
                Application.Run(login);
                if (login.Session == null) return;
                var main = new MainForm(settings, login.Session);
                Application.Run(main);
                if (!main.LoggedOut) return;
            }
        }
    }
}
