/*
 * Sends the lines of text or CSV files dropped into the configured input folder to the printers in
 * PrintersVM. The constructor builds one PrinterViewModel per configured printer, skipping repeats
 * of an ip and port, then starts polling the folder. A new .txt or .csv file, once it can be
 * opened, fills the shared queue, is archived under Queue or deleted, and pauses the watcher.
 * DoWork then runs one sender loop per printer over that queue, paced by SendingRate, and the last
 * loop to end resumes the watcher and resets Job. RequestClose saves unsent lines as a pending_
 * file for the next run.
 */
#define TRACE
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using NLog;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using WelviVik.Core;
using Microsoft.Win32;

namespace WelviVik.Components
{
    public class MainViewModel : ViewModelBase,
        IPrinterViewModelCallback
    {
        /// <summary>
        /// Raw printer configuration entries; ConnectPrinter reads their ip and port members
        /// dynamically.
        /// </summary>
        public ObservableCollection<object> Printers { get; set; }
        public ObservableCollection<PrinterViewModel> PrintersVM { get; set; }

        public MainViewModel()
        {
            if (!Directory.Exists(AppConfiguration.Current.InputFolder))
                Directory.CreateDirectory(AppConfiguration.Current.InputFolder);

            Printers = new ObservableCollection<object>(AppConfiguration.Current.Printers);
            PrintersVM = new ObservableCollection<PrinterViewModel>();
            foreach (var printer in Printers)
            {
                // Going through the command applies the same ip and port check, so repeated
                // configuration entries yield only one view model.
                ConnectPrinter.Execute(printer);
            }

            StartWatching();
        }

        public ICommand ConnectPrinter
        {
            get
            {
                return new RelayCommand<dynamic> ((printerConfig) =>
                {
                    // Both sides are read through dynamic and cast, so each config object must
                    // expose an ip convertible to string and a port convertible to int, or the
                    // lookup throws at run time.
                    if (PrintersVM.FirstOrDefault(vm => (string)((dynamic)vm.PrinterConfig).ip == (string)printerConfig.ip
                         && (int)((dynamic)vm.PrinterConfig).port == (int)printerConfig.port) == null)
                    {
                        // Passing this as the callback lets OnDisconnect remove the view model
                        // from PrintersVM later.
                        PrintersVM.Add(new PrinterViewModel(printerConfig, this));
                    }
                });
            }
        }

        public ICommand Exit
        {
            get
            {
                return new RelayCommand(() =>
                {
                    try
                    {
                        // A copy is iterated because OnDisconnect removes items from PrintersVM,
                        // which would break a foreach over the live collection if Disconnect
                        // reports back.
                        var printersVM = PrintersVM.ToList();
                        foreach (var vm in printersVM)
                        {
                            vm.Disconnect.Execute(null);
                        }
                    } catch(Exception ex)
                    {
                        logger.Error(ex, ex.Message);
                    }
                    // Runs whether or not the disconnects succeeded; an exception stops the
                    // disconnect loop but not the shutdown.
                    Application.Current.Shutdown(0);
                });
            }
        }

        private Job _job = null;
        public Job Job
        {
            get
            {
                return _job;
            }
            set
            {
                // MVVM Light's Set raises PropertyChanged only when the reference actually
                // changes.
                Set<Job>(() => Job, ref _job, value);
            }
        }

        /// <summary>
        /// Recreated for every job in CreateJob; StopCommand cancels the current one.
        /// </summary>
        private CancellationTokenSource ts;
        private FilePollingWatcher watcher;
        /// <summary>
        /// Shared by all sender loops, which read this field on every pass, so it is replaced, not
        /// cleared, to end a job.
        /// </summary>
        private ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
        public ICommand StopCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Job.Busy = false;
                    // Swapping in an empty queue makes each sender loop's while condition fail on
                    // its next check, even before cancellation is seen.
                    queue = new ConcurrentQueue<string>();
                    ts.Cancel();

                    RaisePropertyChanged(() => Job);
                    RaisePropertyChanged(() => ButtonText);
                    RaisePropertyChanged(() => ButtonEnabled);
                });
            }
        }

        public string ButtonText
        {
            get
            {
                return (Job == null || (Job != null && !Job.Busy)) ? "Waiting for Input file" : "Stop Job";
            }
        }

        public bool ButtonEnabled
        {
            get
            {
                return (Job != null && Job.Busy);
            }
        }

        public void RequestClose()
        {
            if (Job != null && Job.Busy && queue != null && queue.Count > 0)
            {
                // The snapshot is taken first because StopCommand replaces the queue with an empty
                // one.
                var lines = queue.ToArray();
                StopCommand.Execute(null);
                var newContent = string.Join(Environment.NewLine, lines);
                // The pending_ prefix makes CreateJob delete this file instead of archiving it
                // when the watcher picks it up again.
                File.WriteAllText(Path.Combine(AppConfiguration.Current.InputFolder, "pending_" + Guid.NewGuid().ToString("N") + ".csv"), newContent);
            }
        }

        public void OnConnected(PrinterViewModel printer)
        {
        }

        private void StartWatching()
        {
            RaisePropertyChanged(() => ButtonText);
            RaisePropertyChanged(() => ButtonEnabled);

            // Milliseconds each sender waits between lines, for example a SendingRate of 30 gives
            // 2000 ms; a SendingRate of 0 throws DivideByZeroException here.
            int delay = 60000 / AppConfiguration.Current.SendingRate;

            watcher = new FilePollingWatcher();
            watcher.Path = AppConfiguration.Current.InputFolder;
            // if path does not starts with "C" or "D" then it is relative path
            if (!watcher.Path.ToLower().StartsWith("c:") && !watcher.Path.ToLower().StartsWith("d:"))
            {
                // GetFullPath resolves the relative path against the process's current directory.
                watcher.Path = System.IO.Path.GetFullPath(watcher.Path);
            }

            watcher.Error += Watcher_Error;
            watcher.Created += (sender, e) =>
            {
                // Files that appear while a job is running are not processed by this handler.
                if (Job != null && Job.Busy)
                    return;

                // Blocks this callback until the file can be opened for read and write, so a file
                // still being written is not read half-finished.
                this.WaitReady(e.FullPath);

                var fileInfo = new FileInfo(e.FullPath);
                // The comparison ignores case, so ".TXT" and ".CSV" files are picked up too.
                if (fileInfo.Extension.ToLower() == ".txt" || fileInfo.Extension.ToLower() == ".csv")
                {
                    string filePath = e.FullPath;

                    CreateJob(delay, fileInfo, filePath);

                    // Paused after the job starts; only the last sender loop in DoWork resumes it.
                    watcher.Pause();
                }
            };

            watcher.Start();
        }

        private void Watcher_Error(object sender, ErrorEventArgs e)
        {
            logger.Error(e.GetException(), e.GetException().Message);
        }

        private void CreateJob(int delay, FileInfo fileInfo, string filePath)
        {
            // The whole file is read before it is moved, so the job works from the lines in
            // memory.
            string txt = File.ReadAllText(filePath);
            // Queue is a relative path, so it lands under the process's current directory.
            if (!Directory.Exists("Queue"))
                Directory.CreateDirectory("Queue");

            logger.Debug("Found file: " + filePath);
            // Splits on "\r\n" and on bare "\n" endings. Blank lines are dropped.
            var lines = txt.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            queue = new ConcurrentQueue<string>(lines);
            logger.Debug("Lines: " + lines.Count().ToString());
            var job = new Job();
            job.Busy = true;
            job.Current = 0;
            job.Total = lines.Length;
            // Assigning through the property raises the Job change for the UI.
            Job = job;
            RaisePropertyChanged(() => ButtonText);
            RaisePropertyChanged(() => ButtonEnabled);

            ts = new CancellationTokenSource();
            CancellationToken ct = ts.Token;

            string uuid = "_uuid_" + Guid.NewGuid().ToString("N");
            // For example data.csv becomes data_uuid_ followed by 32 hex digits and .csv; Replace
            // changes every occurrence of the extension text in the name.
            string queueFile = fileInfo.Name.Replace(fileInfo.Extension, uuid + fileInfo.Extension);
            try
            {
                // Errors from the delete or move are swallowed; the job still runs from the lines
                // already read.
                if (fileInfo.Name.StartsWith("pending_"))
                    File.Delete(filePath);
                else
                    File.Move(filePath, Path.Combine(Path.GetFullPath("Queue"), queueFile));
            }
            catch { }

            // Passing ct means the task never starts if the token is cancelled first.
            var workerTask = Task.Factory.StartNew(() => DoWork(filePath, ct, job, lines, delay), ct);
        }

        private void DoWork(string filePath, CancellationToken ct, Job job, string[] lines, int delay)
        {
            logger.Debug("START send file: " + filePath);

            // A copy, as the UI thread may add or remove printers between the staggered starts.
            var printersVM = PrintersVM.ToList();
            // Counts live sender loops; each decrements it once on exit, through Interlocked since
            // they run on separate threads.
            int senders = printersVM.Count;
            foreach (var vm in printersVM)
            {
                Task.Factory.StartNew(new Action<object>((objVm =>
                {
                    // Reads the queue field, not a local, so a queue replaced by StopCommand or
                    // RequestClose ends the loop.
                    while (queue.Count > 0)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }
                        if (job == null)
                        {
                            break;
                        }
                        if (job != null && !job.Busy)
                        {
                            break;
                        }

                        string message = string.Empty;
                        try
                        {
                            // TryDequeue returns false when another sender took the last line
                            // first; the loop then sleeps and checks again.
                            if (queue.TryDequeue(out message))
                            {
                                vm.SendData(message);
                                // Progress is shared across senders and based on what remains: 10
                                // lines with 3 left gives 7, and a re-enqueued line lowers it
                                // again.
                                job.Current = lines.Length - queue.Count;
                                RaisePropertyChanged(() => Job);
                            }
                        }
                        catch (PrinterException ex)
                        {
                            logger.Error(ex, ex.Message);
                            if (!string.IsNullOrEmpty(message))
                                queue.Enqueue(message);
                        }
                        catch
                        {
                        }
                        // Sleeps after every pass, including failed sends and empty dequeues,
                        // which sets each sender's pace.
                        Thread.Sleep(delay);
                    }
                    logger.Debug("END send file: " + filePath);
                    // Only the last sender loop to exit resumes the watcher and resets the job, so
                    // the others can still put back and retry their lines.
                    if (Interlocked.Decrement(ref senders) > 0)
                        return;
                    watcher.Resume();

                    // Resets the same Job object's counters rather than clearing the property.
                    Job.Busy = false;
                    Job.Total = 0;
                    Job.Current = 0;

                    RaisePropertyChanged(() => Job);
                    RaisePropertyChanged(() => ButtonText);
                    RaisePropertyChanged(() => ButtonEnabled);
                })), vm);
                // Staggers the sender starts by a quarter of the delay, for example 500 ms when
                // the delay is 2000 ms, so their sends are spread across each interval.
                Thread.Sleep(delay / 4);
            }
        }

        public void WaitReady(string fileName)
        {
            // Has no timeout: a file that stays but never becomes accessible blocks the watcher
            // callback for good.
            while (true)
            {
                try
                {
                    // Asking for read and write access with ReadWrite sharing fails while another
                    // process holds the file exclusively, which is how readiness is detected.
                    using (Stream stream = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        if (stream != null)
                        {
                            Trace.WriteLine(string.Format("Output file {0} ready.", fileName));
                            return;
                        }
                    }
                }
                catch (FileNotFoundException exFnf)
                {
                    Trace.WriteLine(string.Format("Output file {0} not yet ready ({1})", fileName, exFnf.Message));
                    // A file deleted since it was seen never becomes ready; the caller's extension
                    // filter and read deal with it.
                    return;
                }
                catch (IOException exIo)
                {
                    Trace.WriteLine(string.Format("Output file {0} not yet ready ({1})", fileName, exIo.Message));
                }
                catch (UnauthorizedAccessException exUa)
                {
                    Trace.WriteLine(string.Format("Output file {0} not yet ready ({1})", fileName, exUa.Message));
                }

                // Retries every 500 ms on IO or access errors.
                Thread.Sleep(500);
            }
        }

        public ICommand Upload
        {
            get
            {
                return new RelayCommand(() =>
                {
                    OpenFileDialog dialog = new OpenFileDialog();
                    dialog.DefaultExt = ".csv";
                    // Offers the same two extensions the watcher accepts.
                    dialog.Filter = "CSV (*.csv)| *.csv|TXT (*.txt) |*.txt";

                    var result = dialog.ShowDialog();
                    if (result == true)
                    {
                        var info = new FileInfo(dialog.FileName);
                        // Fails, and is logged, if a file with the same name is already in the
                        // input folder, as while a job holds the watcher back.
                        try
                        {
                            // Copying into the input folder hands the file to the watcher rather
                            // than starting a job directly.
                            File.Copy(info.FullName, Path.Combine(AppConfiguration.Current.InputFolder, info.Name));
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, ex.Message);
                        }
                    }
                });
            }
        }

        public void OnConnecting(PrinterViewModel printer)
        {

        }

        public void OnDisconnect(PrinterViewModel printer)
        {
            // Later jobs no longer include this printer; a sender loop already running keeps the
            // view model it captured.
            PrintersVM.Remove(printer);
        }

        public void OnStatusUpdate(PrinterViewModel printer)
        {

        }

        /// <summary>
        /// Shared NLog logger for all instances of this class.
        /// </summary>
        static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
