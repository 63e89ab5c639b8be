/*
 * Shared look for the forms: the body font, a gray for secondary text, a flat blue primary button,
 * and the window icon taken from the executable.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Bririlix
{
    static class Ui
    {
        public static readonly Font Body = new Font("Segoe UI", 9f);
        public static readonly Color Muted = Color.Gray;

        public static Button Primary(string text) => new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.RoyalBlue, ForeColor = Color.White };

        public static void SetIcon(Form form) => form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    }
}
