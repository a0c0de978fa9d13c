/*
 * Test helpers that pick a port, write a throwaway config folder, run a ServerClient on a thread
 * and talk to it over TCP. writeIni gives each test its own temp folder, so the ini, user
 * database, log directory and queue name do not clash between tests. talk retries connecting until
 * the server listens, and withServer closes the server even when the body fails and checks that
 * its thread ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using irdb.server;
using Xunit;

namespace irdbServer.Tests
{
    static class Helpers
    {
        public static int freePort()
        {
            // Port 0 lets the operating system choose an unused port, which is read back and
            // released so the server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A new folder with an ini of the test's own and users.txt holding tester=secret; returns the ini's path.
        /// </summary>
        public static string writeIni(int port)
        {
            string dir = Path.Combine(Path.GetTempPath(), "irdbtest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "users.txt"), "tester=secret\n");
            string ini = Path.Combine(dir, "irdb.ini");
            // The comment, section and blank lines exercise what ServerConfig skips, and the queue
            // name reuses the unique folder name.
            File.WriteAllText(ini, "; test settings\n[server]\n\nport=" + port + "\nlog_dir=" + dir
                + "\nqueue=.\\private$\\" + Path.GetFileName(dir) + "\n");
            return ini;
        }

        public static bool waitFor(Func<bool> condition)
        {
            // There are 200 tries 100 ms apart, so the wait gives up after about 20 seconds.
            for (int i = 0; i < 200; i++)
            {
                if (condition()) { return true; }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Sends each line on one connection and returns the reply to each; waits for the server to listen.
        /// </summary>
        public static string[] talk(int port, params string[] lines)
        {
            TcpClient client = new TcpClient();
            // Connect is retried because a server started on another thread or process may not be
            // listening yet.
            Assert.True(waitFor(() => { try { client.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } }));
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream());
                string[] replies = new string[lines.Length];
                for (int i = 0; i < lines.Length; i++)
                {
                    writer.WriteLine(lines[i]);
                    // Each line is flushed so the server receives it before ReadLine blocks for
                    // the reply.
                    writer.Flush();
                    replies[i] = reader.ReadLine();
                }
                return replies;
            }
        }

        public static void withServer(ServerConfig config, Action body)
        {
            ServerClient server = new ServerClient(config);
            Thread thread = new Thread(server.start);
            thread.Start();
            try
            {
                body();
            }
            finally
            {
                server.closeSocket();
                // The test fails if start() has not returned within 5 seconds of closeSocket().
                Assert.True(thread.Join(5000));
            }
        }

        public static Process run(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        public static string exe
        {
            // This is the location of the assembly that holds Program, which the tests run as the
            // server executable.
            get { return typeof(Program).Assembly.Location; }
        }
    }
}
