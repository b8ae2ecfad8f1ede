/*
 * Runs the compiled program under mono as a child process for each test, sends it commands over
 * UDP from one or more loopback clients, starts a short-lived sleep process and counts the process
 * names sent back. Controller waits for the port before connecting, Send pauses after each command
 * and Names drains replies for a full second, so the program gets time to react before each next
 * step. Dispose ends any program a test leaves running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace mudprocmon.Tests
{
    // The tests share port 10019, so they stay in this one class, run one at a time; Dispose kills
    // each test's program, so a failure doesn't hold the port for the next.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own freshly
        /// started program.
        /// </summary>
        private readonly Process monitor = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mudprocmon.exe"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true
        });

        [Fact]
        public void ReportsEachProcessThatStartsAndStops()
        {
            UdpClient controller = Controller();
            Send(controller, "START\n");
            RunSleep();
            // The sleep start and its stop are each reported once, hence two names; the sleep
            // lasts a second, longer than one poll.
            Assert.Equal(2, Names(controller).Count(name => name == "sleep"));
        }

        [Fact]
        public void SecondStartReportsOnceStopSilencesAllAndExitEnds()
        {
            UdpClient first = Controller();
            UdpClient second = Controller();
            Send(first, "START");
            Send(second, "START");
            RunSleep();
            // After the second START, the second client receives both reports and the first client
            // receives none.
            Assert.Equal(2, Names(second).Count(name => name == "sleep"));
            Assert.DoesNotContain("sleep", Names(first));
            Send(second, "STOP");
            // The repeated STOP must leave the program able to act on the later EXIT.
            Send(second, "STOP");
            RunSleep();
            Assert.DoesNotContain("sleep", Names(first).Concat(Names(second)));
            Send(second, "EXIT");
            Assert.True(monitor.WaitForExit(5000));
        }

        public void Dispose()
        {
            // The EXIT test may already have ended the program, and Kill on an exited process
            // throws.
            if (!monitor.HasExited)
            {
                monitor.Kill();
                monitor.WaitForExit();
            }
        }

        // Waits (ten seconds at most) until the program listens on 127.0.0.1:10019.
        private static UdpClient Controller()
        {
            // Checks the kernel's UDP socket table up to 100 times at 100 ms intervals, then
            // connects whether or not the entry appeared.
            for (int tries = 0; tries < 100 && !File.ReadAllText("/proc/net/udp").Contains(": 0100007F:2723"); tries++)
            {
                Thread.Sleep(100);
            }
            UdpClient controller = new UdpClient();
            controller.Connect(IPAddress.Loopback, 10019);
            // Makes Receive throw a SocketException after 100 ms with nothing queued, which Names
            // catches.
            controller.Client.ReceiveTimeout = 100;
            return controller;
        }

        // Gives the program time to act on the command.
        private static void Send(UdpClient controller, string command)
        {
            // ASCII encodes one byte per character, so the string length equals the byte count.
            controller.Send(Encoding.ASCII.GetBytes(command), command.Length);
            Thread.Sleep(1000);
        }

        private static void RunSleep()
        {
            Process.Start("sleep", "1").WaitForExit();
        }

        // The names sent back so far and within the next second.
        private static List<string> Names(UdpClient controller)
        {
            List<string> names = new List<string>();
            DateTime end = DateTime.Now.AddSeconds(1);
            while (DateTime.Now < end)
            {
                try
                {
                    IPEndPoint from = null;
                    names.Add(Encoding.ASCII.GetString(controller.Receive(ref from)));
                }
                catch (SocketException)
                {
                }
            }
            return names;
        }
    }
}
