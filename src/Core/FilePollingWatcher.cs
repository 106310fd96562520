using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelviVik.Core
{
    /// <summary>
    /// Polls Path every second and raises Created for one file per pass, with no passes between
    /// Pause and Resume. Handlers must move or delete that file, or it is raised again on the next
    /// pass.
    /// </summary>
    public class FilePollingWatcher
    {
        public string Path { get; set; }
        public event FileSystemEventHandler Created;
        public event ErrorEventHandler Error;
        private ManualResetEvent reset;
        private CancellationTokenSource tc;
        public void Start()
        {
            // Set while polling runs; Pause resets it and Resume sets it again.
            reset = new ManualResetEvent(true);
            Task t = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    // A pass starts only while not paused.
                    reset.WaitOne();
                    try
                    {
                        string[] files = Directory.GetFiles(Path);
                        // Directory.GetFiles returns files in no guaranteed order, so which file
                        // comes first is not defined.
                        string file = files.FirstOrDefault();
                        

                        if (file != null)
                        {
                            Created(this, new FileSystemEventArgs(WatcherChangeTypes.Created, Path, new FileInfo(file).Name));
                        }

                    }
                    catch (Exception ex)
                    {
                        // Errors such as a missing folder are reported, and polling goes on after
                        // the sleep.
                        Error(this, new ErrorEventArgs(ex));
                    }
                    Thread.Sleep(1000);
                }
            });
        }

        public void Pause()
        {
            reset.Reset();
        }

        public void Resume()
        {
            reset.Set();
        }
    }
}
