/*
 * Keeps a TCP session to one printer and exchanges framed requests over it. Connect returns at
 * once while a background task retries the connection every 3 seconds. A second task waits until
 * connected, then sends a count request every 10 seconds; a SocketException marks the printer
 * disconnected and starts a new connect task. Each request method locks the instance, so only one
 * request and its reply are on the connection at a time. Disconnect cancels the 10-second loop,
 * closes the client and notifies the listener.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using NLog;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace WelviVik.Core
{
    public class Printer
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public ConnectionState ConnectionState { get; set; }
        public PrinterStatus Status { get; set; }

        CancellationTokenSource ts;

        TcpClient _tcpClient;
        IPrinterEventListener _listener;
        static object locker = new object();
        /// <summary>
        /// Set once a connect attempt succeeds; ConnectPrinter replaces it with an unset one, so a
        /// reconnect makes WaitForReady block again until that attempt succeeds.
        /// </summary>
        ManualResetEventSlim resetEvent;

        string host;
        int port;
        /// <summary>
        /// Returns before the connection is made; call WaitForReady before sending requests.
        /// </summary>
        public static Printer Connect(string host, int port, IPrinterEventListener listener)
        {
            Printer printer = new Printer(host, port, listener);
            return printer;
        }

        private Printer(string host, int port, IPrinterEventListener listener)
        {
            this.host = host;
            this.port = port;
            _listener = listener;
            ConnectionState = ConnectionState.Disconnected;

            ConnectPrinter(host, port);
            // Started after ConnectPrinter; its first count request waits on resetEvent, so it
            // only runs once the connection is up.
            LoopTTL();
        }

        private void ConnectPrinter(string host, int port)
        {
            resetEvent = new ManualResetEventSlim(false);
            Task.Factory.StartNew(() =>
            {
                // Retries every 3 seconds until connected or disconnected (ts is null only until
                // the constructor calls LoopTTL), and the listener gets OnConnecting on every attempt.
                while (ts == null || !ts.IsCancellationRequested)
                {
                    try
                    {
                        ConnectionState = ConnectionState.Connecting;
                        _listener.OnConnecting(this);
                        // The failed attempt's client, or the dropped one on a reconnect.
                        if (_tcpClient != null)
                            _tcpClient.Close();
                        _tcpClient = new TcpClient();
                        _tcpClient.Connect(host, port);
                        ConnectionState = ConnectionState.Connected;
                        _listener.OnConnected(this);
                        resetEvent.Set();
                        break;
                    }
                    catch (Exception ex)
                    {
                        ConnectionState = ConnectionState.Connecting;
                        logger.Error(ex, ex.Message);
                    }
                    Thread.Sleep(3000);
                }
            });
        }

        public void WaitForReady()
        {
            resetEvent.Wait();
        }

        public int GetPrintingCount()
        {
            lock (this)
            {
                PrinterRequest request = new PrinterRequest(PrinterRequestType.PrintingCount, AppConfiguration.Current.CountRequest);
                _tcpClient.Write(request.ToString());
                string responseString = _tcpClient.Read();
                string result = responseString.Replace("\u0002", string.Empty).Replace("\u0003", string.Empty);
                return Int32.Parse(result);
            }
        }

        public bool ResetPrintingCount()
        {
            lock (this)
            {
                // Sends the same CountRequest payload under a different request type; success
                // depends only on the reply starting with "$".
                PrinterRequest request = new PrinterRequest(PrinterRequestType.ResetPrintingCount, AppConfiguration.Current.CountRequest);
                _tcpClient.Write(request.ToString());
                string responseString = _tcpClient.Read();
                PrinterResponse response = PrinterResponse.ToResponse(responseString);
                return response.Success;
            }
        }

        public bool SelectMessage(string name)
        {
            lock (this)
            {
                PrinterRequest request = new PrinterRequest(PrinterRequestType.MessageSelect, name);
                _tcpClient.Write(request.ToString());
                string responseString = _tcpClient.Read();
                PrinterResponse response = PrinterResponse.ToResponse(responseString);
                return response.Success;
            }
        }

        public bool UpdateUserField(string fieldName, string data)
        {
            lock (this)
            {
                string separator = Encoding.ASCII.GetString(new byte[] { (byte)int.Parse("0A", NumberStyles.HexNumber) });
                // Field name and data go into one payload joined by a single-character separator,
                // for example field "LOT" and data "42" become "LOT", separator, "42".
                PrinterRequest request = new PrinterRequest(PrinterRequestType.UpdateUserField, $"{fieldName}{separator}{data}");
                _tcpClient.Write(request.ToString());
                string responseString = _tcpClient.Read();
                PrinterResponse response = PrinterResponse.ToResponse(responseString);

                return response.Success;
            }
        }

        public void Disconnect()
        {
            // The connect loop also checks this token, so a pending reconnect stops at its next
            // check, though an attempt already under way can still finish.
            ts.Cancel();
            ConnectionState = ConnectionState.Disconnected;
            if (_tcpClient != null)
                _tcpClient.Close();
            _listener.OnDisconnected(this);
        }

        private void LoopTTL()
        {
            ts = new CancellationTokenSource();
            CancellationToken ct = ts.Token;
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    // Cancellation is checked only here, so after Disconnect the loop ends once
                    // its current 10-second sleep is over.
                    if (ct.IsCancellationRequested)
                    {
                        logger.Debug("Stop LoopTTL");
                        break;
                    }
                    WaitForReady();
                    try
                    {
                        GetPrintingCount();
                    }
                    catch (SocketException ex)
                    {
                        ConnectionState = ConnectionState.Disconnected;
                        logger.Debug("Cannot get print count: " + ex.Message);
                        // Starts a fresh connect task with a new unset resetEvent, so the next
                        // pass blocks in WaitForReady until reconnected.
                        ConnectPrinter(host, port);
                    }
                    catch (Exception ex)
                    {
                        // Other failures, such as an unparsable count reply, are logged only and
                        // keep the current connection.
                        logger.Error(ex, ex.Message);
                    }
                    Thread.Sleep(10000);
                }
            }, ct);
        }
    }
}
