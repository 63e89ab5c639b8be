/*
 * Turns starting at sign-in on or off by adding or removing a value named Bririlix, holding the
 * quoted executable path, under the current user's Run key; Enabled only checks that this value
 * exists.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace Bririlix
{
    static class AutoStart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool Enabled => Registry.GetValue(@"HKEY_CURRENT_USER\" + RunKey, "Bririlix", null) != null;

        public static void Set(bool on)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) key.SetValue("Bririlix", "\"" + Application.ExecutablePath + "\"");
                else key.DeleteValue("Bririlix", false);
            }
        }
    }
}
