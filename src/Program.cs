/*
 * Hosts the server either as a console program or as a Windows service. Main picks the mode: in
 * console mode it builds the config and calls ServerClient.start on the calling thread; otherwise
 * ServiceBase.Run hands control to the service manager, which calls OnStart and OnStop. OnStart
 * loads the ini file beside the executable, redirects console output to a log file, creates the
 * ServerClient and runs ServiceMain on a separate thread so OnStart can return. OnStop closes the
 * server socket and waits briefly for that thread. The static config is shared by OnStart and
 * ServiceMain.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using irdb;
using irdb.server;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.IO;

namespace irdbServer
{
    public class Program : ServiceBase
    {
        private ServerClient server;
        private Thread m_thread;

        private static ServerConfig config;

        /// <summary>
        /// Matches "-console" anywhere in the arguments, ignoring case, so "-CONSOLE" also counts;
        /// a null array yields false.
        /// </summary>
        private static bool containsConsoleSwitch(string[] args)
        {
            if (args == null) { return false; }
            foreach (string arg in args)
            {
                if (string.Compare(arg, "-console", true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        static void Main(string[] args)
        {
            // The switch forces console mode even when the process is not interactive.
            if (Environment.UserInteractive || containsConsoleSwitch(args))
            {
                try
                {
                    // Whatever the first argument is, it becomes the ServerConfig source; with no
                    // arguments an empty string is passed.
                    if (args.Length >= 1)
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
                    // start runs on the main thread here, so Main returns only after it does; any
                    // exception is printed instead of ending the process with an unhandled error.
                    server.start();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            else
            {
                // Run blocks until the service manager has stopped the service.
                Program program = new Program();
                ServiceBase.Run(program);
            }
        }


        public Program()
            : base()
        {

            this.ServiceName = DBConfig.ServiceNameOS; 
            // Entries written through EventLog go to the Windows Application log.
            this.EventLog.Log = "Application";

            // These Properties of the OS Service can be set here.
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            // With pausing disabled, the service manager never delivers OnPause or OnContinue.
            this.CanPauseAndContinue = false;
            this.CanShutdown = true;
            this.CanStop = true;
        }


        protected override void Dispose(bool disposing)
        {            
            base.Dispose(disposing);
        }


        protected override void OnStart(string[] args)
        {
            // Records the executable path so the event log shows which installation was started.
            EventLog.WriteEntry(Assembly.GetExecutingAssembly().Location, EventLogEntryType.Information);

            string dir = "";
            try
            {
                // A service does not start with its own folder as the working directory, so the
                // ini file is resolved from the executable's folder instead of a relative path.
                string file = System.Reflection.Assembly.GetExecutingAssembly().Location;

                dir = System.IO.Path.GetDirectoryName(file);


                EventLog.WriteEntry("Trying to use IniFile " + dir + Path.DirectorySeparatorChar + DBConfig.IniFile, EventLogEntryType.Information);
                Console.WriteLine("Trying to use IniFile " + dir + Path.DirectorySeparatorChar + DBConfig.IniFile);
                config = new ServerConfig(dir + Path.DirectorySeparatorChar + DBConfig.IniFile);
                // Gives code that holds the config access to the service's event log.
                config.eventLog = EventLog;

            }
            catch (Exception)
            {
                EventLog.WriteEntry("Current not find " + DBConfig.IniFile + " file.", EventLogEntryType.Error);

                Console.WriteLine("Could not find file " + DBConfig.IniFile + " file.");
                // Stop followed by return abandons startup; server and m_thread stay null, and
                // OnStop has to cope with that.
                this.Stop();
                return;
            }


            try
            {
                string logdir = dir;
                // A non-empty log_dir overrides the executable folder; an empty one keeps the log
                // next to the executable.
                if (config.log_dir.Length > 0)
                {
                    logdir = config.log_dir;
                }

                Console.WriteLine("Using Log file" + logdir + Path.DirectorySeparatorChar + DBConfig.LogFile);

                // Append mode keeps the output of earlier runs and creates the file if it is
                // absent; AutoFlush below pushes each Console line straight to disk.
                FileStream fs = new FileStream(logdir + Path.DirectorySeparatorChar + DBConfig.LogFile, FileMode.Append);
                StreamWriter sw = new StreamWriter(fs);

                sw.AutoFlush = true;
                // From here on, every Console.WriteLine in the process goes to this file,
                // including the ones in SystemMessage.
                Console.SetOut(sw);
                Console.WriteLine("WindowsServer:OnStart");
            }
            catch (Exception)
            {
                EventLog.WriteEntry("Could not append to " + DBConfig.LogFile + " file ", EventLogEntryType.Error);

                Console.WriteLine("Could not append to " + DBConfig.LogFile + " file.");
                this.Stop();
                return;
            }


            ThreadStart job = new ThreadStart(ServiceMain);
            // server must be assigned before the thread starts, because ServiceMain reads it.
            server = new ServerClient(config);
            m_thread = new Thread(job);
            m_thread.Start();

            //Notifies via the EventLog that the service has been initialized, the operating mode
            //- either 32 or 64-bit.
            string processmode = "Running in ";
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one.
            if (IntPtr.Size == 4)
            {
                processmode += " 32 Bit mode.";
            }
            else
            {
                processmode += " 64 Bit mode.";
            }

            EventLog.WriteEntry(DBConfig.ServiceName + " Started on " + config.port + ". " + processmode, EventLogEntryType.Information);

            base.OnStart(args);

          
            Console.WriteLine("WindowsServer:OnStart -  Finished");
        }


        protected override void OnStop()
        {
            Console.WriteLine("WindowsService:OnStop -  Enter");
            EventLog.WriteEntry(DBConfig.ServiceName + " Stopping", EventLogEntryType.Information);
            // server is null only if OnStart bailed out before creating it.
            if (server != null)
            {
                server.closeSocket();
            }


            try
            {
                Console.WriteLine("WindowsService:Join Child Thread");
                // Waits at most five seconds for ServiceMain; if it is still running, stopping
                // carries on anyway. When OnStart returned early, m_thread is null and the
                // resulting exception is swallowed by the empty catch.
                m_thread.Join(new TimeSpan(0, 0, 5));
            }
            catch (Exception)
            {
            }
            EventLog.WriteEntry(DBConfig.ServiceName + " Stopped", EventLogEntryType.Information);
            base.OnStop();
            Console.WriteLine("WindowsService:OnStop -  Exit");
        }


        protected override void OnPause()
        {
            base.OnPause();
        }


        protected override void OnContinue()
        {
            base.OnContinue();
        }


        protected override void OnShutdown()
        {
            base.OnShutdown();
        }


        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
        }


        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return base.OnPowerEvent(powerStatus);
        }


        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Runs on m_thread: it attaches the message listener except under Mono, then calls
        /// server.start, and the thread ends when that call returns.
        /// </summary>
        protected void ServiceMain()
        {
            if (!Util.IsRunningOnMono())
            {
                server.setStartable(new SystemMessage(config, null));
            }

            server.start();
        }
    }
}
