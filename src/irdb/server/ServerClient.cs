/*
 * Runs a line-based TCP key/value server. start() first starts the optional Startable part, then
 * listens on every interface at config.port and accepts clients until closeSocket() sets closed
 * and stops the listener, which makes the blocking accept throw. Each accepted client gets a
 * background thread running serve(), which reads UTF-8 lines and writes one reply per line from
 * execute(). The login flag belongs to each connection and is passed by ref, while the data
 * dictionary is shared by all client threads and guarded by locking on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace irdb.server
{
    /// <summary>
    /// Listens on config.port and serves each client on its own thread. All clients share one
    /// key/value table in memory. One command a line, one reply line each:
    /// LOGIN name password, SET key value, GET key.
    /// </summary>
    public class ServerClient
    {
        private ServerConfig config;
        private Startable startable;
        private TcpListener listener;
        /// <summary>
        /// Volatile so that the accept loop and the catch filter see the flag once another thread
        /// has called closeSocket().
        /// </summary>
        private volatile bool closed = false;
        private Dictionary<string, string> data = new Dictionary<string, string>();

        public ServerClient(ServerConfig config)
        {
            this.config = config;
        }

        public void setStartable(Startable startable)
        {
            this.startable = startable;
        }

        /// <summary>
        /// Returns only once closeSocket() was called.
        /// </summary>
        public void start()
        {
            if (startable != null)
            {
                startable.start();
            }
            listener = new TcpListener(IPAddress.Any, config.port);
            listener.Start();
            Console.WriteLine(DBConfig.ServiceName + " listening on port " + config.port);
            try
            {
                while (!closed)
                {
                    // Blocks until a client arrives. Once closeSocket() stops the listener this
                    // throws, and the filter swallows the exception only when closed is true, so
                    // other accept failures still escape start().
                    TcpClient client = listener.AcceptTcpClient();
                    // client is a new local on each pass, so each lambda captures its own
                    // connection.
                    Thread thread = new Thread(() => serve(client));
                    // Background threads do not keep the process alive, so open connections do not
                    // hold up exit after start() returns.
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception) when (closed)
            {
            }
            // closeSocket() may have come before the listener was created.
            listener.Stop();
        }

        public void closeSocket()
        {
            closed = true;
            if (listener != null)
            {
                listener.Stop();
            }
        }

        private void serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                    // UTF8Encoding(false) writes no byte-order mark, so the first reply begins
                    // directly with OK or ERROR.
                    StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
                    // Each reply is flushed at once so the client can read it before it sends the
                    // next line.
                    writer.AutoFlush = true;
                    bool loggedIn = false;
                    string line;
                    // ReadLine returns null at end of stream, which ends the loop when the client
                    // closes its side.
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine(execute(line, ref loggedIn));
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private string execute(string line, ref bool loggedIn)
        {
            // The value of SET is the rest of the line, spaces included.
            string[] parts = line.Split(new char[] { ' ' }, 3);
            // The limit of 3 keeps spaces in the last part: "SET greeting hello  world" gives SET,
            // greeting and "hello  world", and a LOGIN password may also contain spaces.
            string command = parts[0];
            if (command == "LOGIN" && parts.Length == 3)
            {
                // A failed LOGIN also sets loggedIn back to false on a connection that was already
                // logged in.
                loggedIn = config.checkLogin(parts[1], parts[2]);
                return loggedIn ? "OK" : "ERROR wrong name or password";
            }
            if (!loggedIn)
            {
                return "ERROR not logged in";
            }
            if (command == "SET" && parts.Length == 3)
            {
                lock (data)
                {
                    data[parts[1]] = parts[2];
                }
                return "OK";
            }
            // GET needs exactly two parts, so "GET a b" splits into three and falls through to the
            // unknown-command reply.
            if (command == "GET" && parts.Length == 2)
            {
                lock (data)
                {
                    string value;
                    if (data.TryGetValue(parts[1], out value))
                    {
                        return "OK " + value;
                    }
                }
                return "ERROR no such key " + parts[1];
            }
            return "ERROR unknown command or missing arguments: " + command;
        }
    }
}
