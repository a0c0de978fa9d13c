/*
 * Listens on a Microsoft Message Queue for control messages and reloads the user database when one
 * labelled reloadusers arrives. start spawns a background thread that opens the queue named by
 * config.queue and hands it to processMessages. processMessages loops on blocking receives until
 * an error sets stopped. Logging goes to the console and also to the EventLog when one was
 * supplied. Because the thread is a background thread, it does not keep the process alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using irdb;
using irdb.server;
using System.Messaging;

namespace irdbServer
{
    public class SystemMessage : Startable
    {
        private bool stopped = false;
        private bool finished = false;
        private long workerThreadStartTime = 0;
        private bool workerThread = false;
        private ServerConfig config;
        private System.Diagnostics.EventLog eventLog;

        public bool isFinished()
        {
            return finished;
        }


        public void writeLog(string message)
        {
            // With a null log this does nothing, which is the case for both shown callers, since
            // they pass null.
            if (eventLog != null)
            {
                eventLog.WriteEntry(message);
            }
        }


        public SystemMessage(ServerConfig config, System.Diagnostics.EventLog log)
        {
            this.config = config;
            this.eventLog = log;
        }



        private void processMessages(MessageQueue queue)
        {
            writeLog("Beginning to process messages");
            while (!stopped)
            {
                try
                {
                    // Receive blocks with no timeout until a message arrives, so the stopped check
                    // only runs between messages.
                    System.Messaging.Message message = queue.Receive();
                    Console.WriteLine(message.Label);
                    string command = message.Label;

                    // Only the label is read, and the comparison ignores case; any other label is
                    // printed and then ignored.
                    if (string.Compare(command, "reloadusers", true) == 0)
                    {
                        Console.WriteLine("Reloading Users");
                        config.reloadUserdatabase();
                    }
                }
                // This block occures if Microsoft MSMQ is not installed.
                catch (InvalidOperationException)
                {
                    Console.WriteLine("Microsoft MSMQ is probably not installed on this machine. Stopping.");
                    writeLog("Microsoft MSMQ is not installed ");
                    // Each catch sets stopped and breaks, so a single failure ends listening for
                    // good and nothing here restarts it.
                    stopped = true;
                    break;
                }
                catch (MessageQueueException)
                {
                    Console.WriteLine("Could not read from Message Queue. Queue " + config.queue + " does not exist. ");
                    writeLog("Could not read from Message Queue. Queue " + config.queue + " does not exist. ");
                    stopped = true;
                    break;

                }
                catch (Exception)
                {
                    Console.WriteLine("Could not find MessageQueeu " + config.queue);
                    writeLog("Could not find MessageQueeu " + config.queue);
                    stopped = true;
                    break;
                }
            }
        }

        public void start()
        {
            if (ServerConfig.DEBUG)
            {
                Console.WriteLine("SystemMessage:Enter Loop");
                writeLog("Start Main Loop");
            }

            ThreadStart threadStart = delegate()
            {
                try
                {
                    // Any exception while opening the queue is caught below and only logged, so
                    // start itself never reports a queue failure.
                    MessageQueue queue = new MessageQueue(config.queue);
                    writeLog("Start Processing messages from Queue");
                    processMessages(queue);
                }
                // This block occures if a queue does not exist
                catch (Exception)
                {
                    Console.WriteLine("Exception. Trying to connect to Message Queue " + config.queue);
                    writeLog("Exception. Trying to connect to Message Queue " + config.queue);

                }
            };

            Thread thread = new Thread(threadStart);
            // Marked as background so the listener dies with the process instead of holding it
            // open.
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
