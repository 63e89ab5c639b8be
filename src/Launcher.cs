/*
 * Starts a remote app session by writing a connection file to the temp folder, overwriting any
 * earlier one, and opening that file with mstsc.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Bririlix
{
    static class Launcher
    {
        public static void Launch(Dictionary<string, object> ticket, Settings settings, string host, int port)
        {
            // The host and port are whatever the caller passes, for example a local Tunnel's
            // loopback port.
            string file = Path.GetTempPath() + "Bririlix.rdp";
            File.WriteAllLines(file, new[]
            {
                "full address:s:" + host + ":" + port,
                "username:s:" + settings.UserName,
                "remoteapplicationmode:i:1",
                "remoteapplicationprogram:s:" + Json.Str(ticket, "program", ""),
                "drivestoredirect:s:*",
            });
            // Exports reach it through the redirected drives.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bririlix"));
            Process.Start("mstsc.exe", "\"" + file + "\"");
        }
    }
}
