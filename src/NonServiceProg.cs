/*
 * Console-only entry point: when the process runs interactively it builds a ServerConfig, attaches
 * a SystemMessage listener except under Mono, and starts a ServerClient. A non-interactive launch
 * does nothing.
 */
using System;
using irdb.server;
using irdb;

namespace irdbServer
{
    public class NonServiceProg
    {
        private ServerClient server;
        private static ServerConfig config;

        static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                // Only exactly one argument is used as the config source; zero, two or more
                // arguments fall back to the empty string.
                if (args.Length == 1)
                {
                    config = new ServerConfig(args[0]);
                }
                else
                {
                    config = new ServerConfig("");
                }

                ServerClient server = new ServerClient(config);
                if (!Util.IsRunningOnMono())
                {
                    server.setStartable(new SystemMessage(config, null));
                }
                server.start();
            }
        }

    }
}
