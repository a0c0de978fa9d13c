using System.Collections.Generic;
using System.IO;

namespace irdb.server
{
    /// <summary>
    /// The settings read from the ini file, and the user database that the file names.
    /// </summary>
    public class ServerConfig
    {
        public static bool DEBUG = false;

        public int port;
        public string log_dir = "";
        public string queue = @".\private$\irdb";
        public string userdb = "users.txt";
        public System.Diagnostics.EventLog eventLog;

        private string userdbPath;
        // Replaced as a whole on reload, so a reader sees either the old or the new users.
        private volatile Dictionary<string, string> users = new Dictionary<string, string>();

        /// <summary>
        /// An empty path means DBConfig.IniFile in the working directory. A missing file throws.
        /// </summary>
        public ServerConfig(string iniFile)
        {
            if (iniFile.Length == 0)
            {
                iniFile = DBConfig.IniFile;
            }
            iniFile = Path.GetFullPath(iniFile);
            if (!File.Exists(iniFile))
            {
                throw new FileNotFoundException("Could not find ini file " + iniFile, iniFile);
            }

            foreach (KeyValuePair<string, string> entry in readPairs(iniFile))
            {
                switch (entry.Key)
                {
                    case "port": port = int.Parse(entry.Value); break;
                    case "log_dir": log_dir = entry.Value; break;
                    case "queue": queue = entry.Value; break;
                    case "userdb": userdb = entry.Value; break;
                    case "debug": DEBUG = DEBUG || string.Compare(entry.Value, "true", true) == 0; break;
                }
            }
            // The user database is found relative to the ini's folder.
            userdbPath = Path.Combine(Path.GetDirectoryName(iniFile), userdb);
            reloadUserdatabase();
        }

        /// <summary>
        /// Reads the user database anew, one name=password a line, and replaces the users held.
        /// </summary>
        public void reloadUserdatabase()
        {
            Dictionary<string, string> loaded = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> entry in readPairs(userdbPath))
            {
                loaded[entry.Key] = entry.Value;
            }
            users = loaded;
        }

        public bool checkLogin(string name, string password)
        {
            string expected;
            return users.TryGetValue(name, out expected) && expected == password;
        }

        /// <summary>
        /// key=value lines; blank lines, ; and # comments and [section] lines are skipped.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> readPairs(string file)
        {
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (equals <= 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("["))
                {
                    continue;
                }
                yield return new KeyValuePair<string, string>(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
        }
    }
}
