namespace irdb
{
    public class DBConfig
    {
        /// <summary>
        /// The name the service is registered under; the installer uses the same.
        /// </summary>
        public const string ServiceNameOS = "IRDB Server";
        public const string ServiceName = "IRDB Server";
        public const string IniFile = "irdb.ini";
        public const string LogFile = "irdb.log";
    }
}
