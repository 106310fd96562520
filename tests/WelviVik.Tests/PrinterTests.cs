using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PrinterStub;
using WelviVik.Core;
using Xunit;

namespace WelviVik.Tests
{
    /// <summary>
    /// A Printer against the printer stand-in on a loopback port: requests, retries and the
    /// keep-alive's reconnect.
    /// </summary>
    public class PrinterTests
    {
        /// <summary>
        /// Records what the printer reports, in order.
        /// </summary>
        private class Listener : IPrinterEventListener
        {
            /// <summary>
            /// A concurrent queue lets the test read and count events while the printer's callbacks
            /// may still be adding them.
            /// </summary>
            public ConcurrentQueue<string> Events { get; } = new ConcurrentQueue<string>();
            public void OnConnecting(Printer printer) { Events.Enqueue("connecting"); }
            public void OnConnected(Printer printer) { Events.Enqueue("connected"); }
            public void OnDisconnected(Printer printer) { Events.Enqueue("disconnected"); }
            public int Count(string name) { return Events.Count(e => e == name); }
        }

        /// <summary>
        /// Checks the condition every 50 ms until it holds or the deadline passes, then asserts it
        /// once more, so a condition still false at the end fails the test; with seconds = 10 that
        /// is about 200 checks at most.
        /// </summary>
        private static void WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        private static void WaitForReady(Printer printer)
        {
            // WaitForReady runs on a pool thread, and Wait returns false after 15 seconds, which
            // fails the assert instead of blocking the test.
            Assert.True(Task.Run(() => printer.WaitForReady()).Wait(TimeSpan.FromSeconds(15)));
        }

        /// <summary>
        /// A loopback port with nothing listening on it.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void PrinterSelectsUpdatesCountsAndResets()
        {
            // Port 0 again lets the system choose; stub.Port reads the bound port back after
            // Start.
            StubPrinter stub = new StubPrinter(0);
            stub.Start();
            Listener listener = new Listener();

            Printer printer = Printer.Connect("127.0.0.1", stub.Port, listener);
            WaitForReady(printer);

            // Exactly these two events, in this order, with nothing reported between them.
            Assert.Equal(new[] { "connecting", "connected" }, listener.Events);
            Assert.Equal(ConnectionState.Connected, printer.ConnectionState);
            Assert.True(printer.SelectMessage("MESSAGE1"));
            int before = printer.GetPrintingCount();
            Assert.True(printer.UpdateUserField("FIELD1", "A1"));
            Assert.True(printer.UpdateUserField("FIELD1", "A2"));
            Assert.Equal(before + 2, printer.GetPrintingCount());
            Assert.Equal("MESSAGE1", stub.Message);
            Assert.Equal("A2", stub.Fields["FIELD1"]);
            Assert.True(printer.ResetPrintingCount());
            Assert.Equal(0, stub.Count);

            printer.Disconnect();
            Assert.Equal(ConnectionState.Disconnected, printer.ConnectionState);
            Assert.Equal("disconnected", listener.Events.Last());
            stub.Stop();
        }

        [Fact]
        public void ConnectKeepsTryingUntilThePrinterListens()
        {
            int port = FreePort();
            Listener listener = new Listener();

            Printer printer = Printer.Connect("127.0.0.1", port, listener);
            // A second "connecting" shows the printer tried again after the first attempt found
            // the port closed.
            WaitUntil(() => listener.Count("connecting") >= 2, 10);
            Assert.Equal(ConnectionState.Connecting, printer.ConnectionState);
            StubPrinter stub = new StubPrinter(port);
            stub.Start();

            WaitForReady(printer);
            Assert.Equal(ConnectionState.Connected, printer.ConnectionState);
            printer.Disconnect();
            stub.Stop();
        }

        [Fact]
        public void DisconnectStopsTheConnectRetries()
        {
            int port = FreePort();
            Listener listener = new Listener();

            Printer printer = Printer.Connect("127.0.0.1", port, listener);
            WaitUntil(() => listener.Count("connecting") >= 1, 10);
            printer.Disconnect();
            StubPrinter stub = new StubPrinter(port);
            stub.Start();

            // Longer than the 3-second pause between two attempts.
            Thread.Sleep(4000);
            Assert.Equal(0, listener.Count("connected"));
            stub.Stop();
        }

        [Fact]
        public void KeepAliveReconnectsAfterTheConnectionDrops()
        {
            StubPrinter stub = new StubPrinter(0);
            stub.Start();
            Listener listener = new Listener();
            Printer printer = Printer.Connect("127.0.0.1", stub.Port, listener);
            WaitForReady(printer);
            // Lets the keep-alive's first read, made at once on connecting, finish.
            Thread.Sleep(500);

            stub.DropConnections();
            Thread.Sleep(200);

            // A request on the dropped connection fails with a SocketException instead of waiting
            // for the reconnect.
            Assert.Throws<SocketException>(() => printer.GetPrintingCount());
            // A second "connected" event is the keep-alive's reconnect.
            WaitUntil(() => listener.Count("connected") == 2, 15);
            Assert.Equal(ConnectionState.Connected, printer.ConnectionState);
            printer.Disconnect();
            stub.Stop();
        }
    }
}
