/*
 * Listens on loopback UDP port 10019 for text commands and, once started, reports process start
 * and stop events to whoever sent the latest datagram. Main polls the socket in a loop: "START"
 * creates two WMI watchers for process start and stop traces, "STOP" stops them, and "EXIT" or a
 * keypress ends the loop. The handlers share the static client and lastSender.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Management;

namespace mudprocmon
{
    class Program
    {
        private ManagementEventWatcher startWatch = null;
        private ManagementEventWatcher stopWatch = null;
        /// <summary>
        /// Set by each Receive, including datagrams with unknown commands, and used by both
        /// handlers as the reply address.
        /// </summary>
        static IPEndPoint lastSender = null;
        static UdpClient client;



        /// <summary>
        /// Stops the watchers already running first, so calling Start again sends no event twice.
        /// </summary>
        void Start() {
            Stop();
            string WqlStartQuery = @"SELECT * FROM Win32_ProcessStartTrace";
            string WqlStopQuery = @"SELECT * FROM Win32_ProcessStopTrace";


            startWatch = new ManagementEventWatcher(new WqlEventQuery(WqlStartQuery));
            startWatch.EventArrived += new EventArrivedEventHandler(startWatch_EventArrived);
            startWatch.Start();

            stopWatch = new ManagementEventWatcher(new WqlEventQuery(WqlStopQuery));
            stopWatch.EventArrived += new EventArrivedEventHandler(stopWatch_EventArrived);
            stopWatch.Start();
        }

        /// <summary>
        /// The null checks let Stop run twice harmlessly, as when EXIT is followed by the final
        /// call after the loop.
        /// </summary>
        void Stop() {
            if (startWatch != null)
            {
                startWatch.Stop();
                startWatch = null;
            }
            if (stopWatch != null)
            {
                stopWatch.Stop();
                stopWatch = null;
            }
        }

        static void Main(string[] args)
        {
            Byte[] received;
            IPEndPoint listenEndPoint = new IPEndPoint(IPAddress.Loopback, 10019);

            Program program = new Program();

            client = new UdpClient(listenEndPoint);
            client.Client.SendTimeout = 1000;
            // With nothing to receive, Receive throws a SocketException after 1000 ms, which the
            // empty catch swallows, so the loop checks Console.KeyAvailable about once a second.
            client.Client.ReceiveTimeout = 1000;

            while (!Console.KeyAvailable) {
                try
                {
                    received = client.Receive(ref lastSender);
                    string text = Encoding.ASCII.GetString(received, 0, received.Length);
                    // Trimming lets "START\n" match, but the comparison stays case-sensitive.
                    text = text.Trim();
                    if (text == "START")
                    {
                        program.Start();
                    }
                    else if (text == "STOP")
                    {
                        program.Stop();
                    }
                    else if (text == "EXIT")
                    {
                        break;
                    }
                }
                catch (SocketException)
                {

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
                Thread.Sleep(50);
            }

            // Runs after EXIT or a keypress, so the watchers stop however the loop ends.
            program.Stop();
        }

        static void stopWatch_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // Start and stop events are sent in the same form: only the ASCII process name.
            String text = (String)(e.NewEvent.Properties["ProcessName"].Value);
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            client.Send(bytes, bytes.Length, lastSender);
        }

        static void startWatch_EventArrived(object sender, EventArrivedEventArgs e)
        {
            String text = (String)(e.NewEvent.Properties["ProcessName"].Value);
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            client.Send(bytes, bytes.Length, lastSender);
        }
    }
}
