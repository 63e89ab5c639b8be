/*
 * Appends one line, prefixed with a sortable local timestamp, to log.txt in the settings folder,
 * creating the folder first.
 */
using System;
using System.IO;

namespace Bririlix
{
    static class Log
    {
        public static void Write(string line)
        {
            Directory.CreateDirectory(Settings.Folder);
            File.AppendAllText(Path.Combine(Settings.Folder, "log.txt"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        }
    }
}
