/*
 * Wraps one connected printer for the UI. It builds the printer from a config object, relays its
 * connection events to a callback, and sends data one line at a time. After each line it waits
 * until the printer's print count rises. A reset command pauses sending through a shared gate
 * while the counter is cleared.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using WelviVik.Core;

namespace WelviVik.Components
{
    public class PrinterViewModel : ViewModelBase, IPrinterEventListener
    {
        static private Logger logger = LogManager.GetCurrentClassLogger();

        private Printer printer;
        private IPrinterViewModelCallback callback;
        private string serialNumber;
        // One gate for the view model's life, open except while ResetCount runs.
        private ManualResetEvent resetPrintEvent = new ManualResetEvent(true);

        public string SerialNumber
        {
            get { return serialNumber; }
            set { Set(() => SerialNumber, ref serialNumber, value); }
        }
        private object _printerConfig;
        public object PrinterConfig
        {
            get { return _printerConfig; }
            set { Set(() => PrinterConfig, ref _printerConfig, value); }
        }

        /// <summary>
        /// The view is created on first access and bound to this view model, so each view model has
        /// one view.
        /// </summary>
        ContentControl _view;
        public ContentControl View
        {
            get
            {
                if (_view == null)
                {
                    _view = new PrinterView();
                    _view.DataContext = this;
                }
                return _view;
            }
        }
        public ConnectionState ConnectionState
        {
            get { return Printer.ConnectionState; }
        }
        public ICommand Disconnect
        {
            get { return new RelayCommand(() => { printer.Disconnect(); }); }
        }
        public Printer Printer
        {
            get { return printer; }
            private set { printer = value; }
        }
        private int _count;
        public int Count
        {
            get { return _count; }
            set { Set(() => Count, ref _count, value); }
        }
        /// <summary>
        /// The config is read dynamically and must expose ip and port. This object is passed as the
        /// event listener, so the On* methods below receive the printer's state changes.
        /// </summary>
        public PrinterViewModel(object printerConfig, IPrinterViewModelCallback callback)
        {
            PrinterConfig = printerConfig;
            this.callback = callback;
            dynamic config = printerConfig;
            Printer = Printer.Connect(config.ip.ToString(), (int)config.port, this);
        }

        public void OnConnecting(Printer printer)
        {
            RaisePropertyChanged(() => ConnectionState);
            this.callback.OnConnecting(this);
        }
        /// <summary>
        /// The count is read first, so the first SendData compares against the printer's current
        /// total and not against zero.
        /// </summary>
        public void OnConnected(Printer printer)
        {
            Count = this.printer.GetPrintingCount();
            this.printer.SelectMessage(AppConfiguration.Current.Message);
            RaisePropertyChanged(() => ConnectionState);
            callback.OnConnected(this);
        }
        public void OnDisconnected(Printer printer)
        {
            RaisePropertyChanged(() => ConnectionState);
            callback.OnDisconnect(this);
        }
        /// <summary>
        /// The delay is the polling interval in milliseconds, for example a SendingRate of 30 gives
        /// 60000 / 30 = 2000 ms between count reads.
        /// </summary>
        public void SendData(string data)
        {
            int delay = 60000 / AppConfiguration.Current.SendingRate;
            // A failure on the way, such as a dropped connection, is thrown as a PrinterException
            // so that the caller puts the line back into the queue.
            try
            {
                // Blocks while ResetCount has the gate closed, so no line is sent during a reset.
                resetPrintEvent.WaitOne();
                        
                printer.WaitForReady();
                if (Count == 0)
                {
                    printer.UpdateUserField(AppConfiguration.Current.Field, data);

                    // Polls until the printer's count goes above the last known Count, meaning the
                    // line has been printed. There is no timeout, so this returns only when the
                    // count rises or a read throws.
                    var t = Task.Factory.StartNew(() => {
                        while (true)
                        {
                            int count = printer.GetPrintingCount();
                            if (count > Count)
                            {
                                logger.Debug("Detect count changed {0} ==> {1}", Count, count);
                                Count = count;
                                break;
                            }
                            Thread.Sleep(delay);
                        }
                    });
                    // Blocks the caller until the poll finishes. An exception inside the task
                    // comes out here as an AggregateException and is then wrapped below.
                    t.Wait();
                }
                else
                {
                    printer.UpdateUserField(AppConfiguration.Current.Field, data);

                    var t = Task.Factory.StartNew(() => {
                        while (true)
                        {
                            int count = printer.GetPrintingCount();
                            if (count > Count)
                            {
                                logger.Debug("Detect count changed {0} ==> {1}", Count, count);
                                Count = count;
                                break;
                            }
                            Thread.Sleep(delay);
                        }
                    });
                    t.Wait();
                }
            }
            catch (Exception ex)
            {
                // The message carries the text of the caught exception, which for a failed poll is
                // the AggregateException's.
                throw new PrinterException("Cannot send data: " + ex.Message, ex);
            }
        }
        public ICommand ResetCount
        {
            get
            {
                // The gate is closed while the counter is reset and re-read and the message is
                // selected again, then reopened, also when one of these fails.
                return new RelayCommand(() => 
                {
                    //begin reset
                    resetPrintEvent.Reset();
                    try
                    {
                        // Count is re-read after the reset so that the next SendData waits for a
                        // rise above the new value.
                        printer.ResetPrintingCount();
                        Count = printer.GetPrintingCount();
                        printer.SelectMessage(AppConfiguration.Current.Message);
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged and the command does not rethrow.
                        logger.Error(ex, ex.Message);
                    }
                    //resume
                    resetPrintEvent.Set();
                });
            }
        }
    }
}
