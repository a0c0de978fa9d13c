/*
 * Tests the server both as a separate mono process started with -console and in-process through
 * Helpers.withServer. They check that values set on one connection are read back on another, that
 * a missing ini is reported, that every refused command answers ERROR, and that logins follow the
 * user database only after reloadUserdatabase is called.
 */
using System;
using System.IO;
using irdb.server;
using Xunit;

namespace irdbServer.Tests
{
    public class ServerTests
    {
        [Fact]
        public void consoleStartServesClientsFromOneTable()
        {
            int port = Helpers.freePort();
            var process = Helpers.run("mono", "\"" + Helpers.exe + "\" \"" + Helpers.writeIni(port) + "\" -console");
            try
            {
                // The double space survives because SET stores the rest of the line as the value.
                Assert.Equal(new[] { "OK", "OK", "OK", "OK hello  world", "OK 2" },
                    Helpers.talk(port, "LOGIN tester secret", "SET greeting hello  world", "SET count 2", "GET greeting", "GET count"));
                // The second connection has to log in again but reads the same shared table.
                Assert.Equal(new[] { "OK", "OK hello  world", "OK 2" },
                    Helpers.talk(port, "LOGIN tester secret", "GET greeting", "GET count"));
            }
            finally
            {
                process.Kill();
            }
        }

        [Fact]
        public void consoleStartWithMissingIniNamesItAndEnds()
        {
            string ini = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            var process = Helpers.run("mono", "\"" + Helpers.exe + "\" \"" + ini + "\" -console");
            Assert.True(process.WaitForExit(30000));
            // The process is expected to print the full path of the missing ini and to exit within
            // 30 seconds.
            Assert.Contains(ini, process.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void serverRefusesWhatTheRulesForbid()
        {
            int port = Helpers.freePort();
            Helpers.withServer(new ServerConfig(Helpers.writeIni(port)), () =>
            {
                // Replies 0 and 2 come before login, 1 follows a wrong password, 4 is an unknown
                // command, 5 asks for a missing key and 6 is SET without a value.
                string[] replies = Helpers.talk(port, "GET greeting", "LOGIN tester wrong", "SET a b", "LOGIN tester secret", "FETCH a", "GET never", "SET a");
                Assert.Equal("OK", replies[3]);
                foreach (int refused in new[] { 0, 1, 2, 4, 5, 6 })
                {
                    Assert.StartsWith("ERROR", replies[refused]);
                }
            });
        }

        [Fact]
        public void reloadedUserDatabaseDecidesLogins()
        {
            int port = Helpers.freePort();
            string ini = Helpers.writeIni(port);
            ServerConfig config = new ServerConfig(ini);
            Helpers.withServer(config, () =>
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(ini), "users.txt"), "newbie=new pass\n");
                // Rewriting users.txt alone changes nothing, because the old users stay in effect
                // until the reload.
                Assert.Equal(new[] { "ERROR", "OK" }, Array.ConvertAll(Helpers.talk(port, "LOGIN newbie new pass", "LOGIN tester secret"), first));
                config.reloadUserdatabase();
                Assert.Equal(new[] { "OK", "ERROR" }, Array.ConvertAll(Helpers.talk(port, "LOGIN newbie new pass", "LOGIN tester secret"), first));
            });
        }

        private static string first(string reply)
        {
            // Keeps only the word before the first space, so "ERROR wrong name or password"
            // compares as ERROR.
            return reply.Split(' ')[0];
        }
    }
}
