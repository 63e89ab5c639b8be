/*
 * Keeps the gateway address and user name in settings.json under the roaming application data
 * folder. Load gives empty strings when the file or a key is missing, and Save rewrites the whole
 * file.
 */
using System;
using System.IO;

namespace Bririlix
{
    sealed class Settings
    {
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bririlix");
        static readonly string FilePath = Path.Combine(Folder, "settings.json");
        public string Gateway = "", UserName = "";

        public static Settings Load()
        {
            var data = File.Exists(FilePath) ? Json.Parse(File.ReadAllText(FilePath)) : null;
            return new Settings { Gateway = Json.Str(data, "gateway", ""), UserName = Json.Str(data, "user", "") };
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, Json.Write(new { gateway = Gateway, user = UserName }));
        }
    }
}
