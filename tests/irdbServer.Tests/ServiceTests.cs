/*
 * Tests the server when it runs as a service under mono-service. Each service test copies the
 * built executable into a fresh folder that holds the ini, because the service is expected to find
 * irdb.ini and write irdb.log there. The tests then talk to it over TCP and read its log or
 * console output. The remaining tests check that the installer registers the same service name
 * that Program has, and that a ReloadUsers message on the configured queue reloads the users.
 */
using System;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using irdb.server;
using Xunit;

namespace irdbServer.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Copies the built exe into the folder of a test's ini; returns the copy's path.
        /// </summary>
        private static string copyExe(string dir)
        {
            // The executable's .config file is copied next to it along with the executable.
            foreach (string file in new[] { "irdbServer.exe", "irdbServer.exe.config" })
            {
                File.Copy(Path.Combine(Path.GetDirectoryName(Helpers.exe), file), Path.Combine(dir, file));
            }
            return Path.Combine(dir, "irdbServer.exe");
        }

        private static bool portFree(int port)
        {
            try
            {
                // Binding on all interfaces succeeds only when nothing holds the port, which shows
                // whether the service has let go of it.
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void monoServiceStartsServesAndStops()
        {
            int port = Helpers.freePort();
            string dir = Path.GetDirectoryName(Helpers.writeIni(port));
            string lockFile = Path.Combine(dir, "lock");
            // Without --no-daemon this call returns once the service has started, and the lock
            // file named by -l holds the process id that is later passed to kill.
            Helpers.run("mono-service", "-l:" + lockFile + " " + copyExe(dir)).WaitForExit();

            try
            {
                Assert.Equal(new[] { "OK", "OK", "OK a value" }, Helpers.talk(port, "LOGIN tester secret", "SET key a value", "GET key"));
            }
            finally
            {
                Helpers.run("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            }

            // Release of the port and the OnStop exit line are polled, because the service stops
            // asynchronously after kill.
            Assert.True(Helpers.waitFor(() => portFree(port)));
            string log = Path.Combine(dir, "irdb.log");
            Assert.True(Helpers.waitFor(() => File.ReadAllText(log).Contains("WindowsService:OnStop -  Exit")));
            Assert.Contains("WindowsServer:OnStart -  Finished", File.ReadAllText(log));
        }

        [Fact]
        public void monoServiceWithoutIniDoesNotServe()
        {
            string dir = Path.GetDirectoryName(Helpers.writeIni(Helpers.freePort()));
            File.Delete(Path.Combine(dir, "irdb.ini"));
            // --no-daemon keeps the service in the foreground, so its console output can be read
            // through the redirected stream.
            var process = Helpers.run("mono-service", "--no-daemon -l:" + Path.Combine(dir, "lock") + " " + copyExe(dir));
            string output = "";
            Thread reader = new Thread(() =>
            {
                string line;
                // Reading ends at the stop message or at end of stream, and the 30-second Join on
                // this thread bounds what would otherwise be a blocking ReadLine.
                while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("OnStop -  Exit"))
                {
                    output += line + "\n";
                }
            });
            reader.Start();
            bool stopped = reader.Join(30000);
            process.Kill();
            Assert.True(stopped);
            // The service must report the missing irdb.ini and never print its listening line.
            Assert.Contains("Could not find file irdb.ini", output);
            Assert.DoesNotContain("listening", output);
        }

        [Fact]
        public void installerRegistersTheServiceNameThatProgramRuns()
        {
            ServiceInstaller service = new irdbServerServiceInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new Program().ServiceName, service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }

        [Fact]
        public void reloadusersMessageReloadsTheUserDatabase()
        {
            string ini = Helpers.writeIni(Helpers.freePort());
            ServerConfig config = new ServerConfig(ini);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(ini), "users.txt"), "newbie=pw\n");
            new SystemMessage(config, null).start();
            using (MessageQueue queue = new MessageQueue(config.queue))
            {
                // A message labelled hello must not cause a reload, and the two-second sleep gives
                // the listener time to handle it first.
                queue.Send("", "hello");
                Thread.Sleep(2000);
                // The user appended to users.txt is not yet known, because only ReloadUsers
                // reloads the file.
                Assert.False(config.checkLogin("newbie", "pw"));
                queue.Send("", "ReloadUsers");
                Assert.True(Helpers.waitFor(() => config.checkLogin("newbie", "pw")));
            }
        }
    }
}
