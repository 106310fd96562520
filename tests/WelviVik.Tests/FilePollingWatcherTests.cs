/*
 * Tests FilePollingWatcher against folders on disk. Each test sets Path, attaches handlers and
 * then calls Start, and a handler turns the first event into a TaskCompletionSource result. That
 * result is awaited with a five-second limit, so a watcher that stays silent fails the test
 * instead of hanging it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using WelviVik.Core;
using Xunit;

namespace WelviVik.Tests
{
    /// <summary>
    /// Polling the input folder: Created, Error, and no files raised between Pause and Resume.
    /// </summary>
    public class FilePollingWatcherTests
    {
        private static string NewFolder()
        {
            // A fresh Guid in "N" form, 32 hex digits without hyphens, keeps each test in a folder
            // of its own.
            string folder = Path.Combine(Path.GetTempPath(), "welvivik-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public async Task CreatedIsRaisedForAFileInTheFolder()
        {
            string folder = NewFolder();
            TaskCompletionSource<string> created = new TaskCompletionSource<string>();
            FilePollingWatcher watcher = new FilePollingWatcher { Path = folder };
            // TrySetResult keeps only the first path and does not throw if Created is raised
            // again.
            watcher.Created += (sender, e) => created.TrySetResult(e.FullPath);
            watcher.Error += (sender, e) => { };
            watcher.Start();

            File.WriteAllText(Path.Combine(folder, "items.csv"), "A1");

            // WaitAsync throws a TimeoutException if no Created arrives within five seconds.
            Assert.Equal(Path.Combine(folder, "items.csv"), await created.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task ErrorIsRaisedForAMissingFolder()
        {
            TaskCompletionSource<Exception> error = new TaskCompletionSource<Exception>();
            // The folder name comes from a fresh Guid and is never created, so the path does not
            // exist.
            FilePollingWatcher watcher = new FilePollingWatcher { Path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) };
            watcher.Error += (sender, e) => error.TrySetResult(e.GetException());
            watcher.Start();

            // IsType passes only for exactly DirectoryNotFoundException, not for a type derived
            // from it.
            Assert.IsType<DirectoryNotFoundException>(await error.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task PauseHoldsFilesBackUntilResume()
        {
            string folder = NewFolder();
            TaskCompletionSource<string> created = new TaskCompletionSource<string>();
            FilePollingWatcher watcher = new FilePollingWatcher { Path = folder };
            watcher.Created += (sender, e) => created.TrySetResult(e.FullPath);
            watcher.Start();

            // Pause returns at once; a pass already under way ends within its one-second sleep.
            await Task.Factory.StartNew(() => watcher.Pause(), TaskCreationOptions.LongRunning).WaitAsync(TimeSpan.FromSeconds(5));
            // Waiting first makes the file appear only once the pause is in force; waiting again
            // after the write gives a pass time to see it.
            await Task.Delay(1500);
            File.WriteAllText(Path.Combine(folder, "items.csv"), "A1");
            await Task.Delay(1500);
            // An incomplete task here means no Created was raised while paused.
            Assert.False(created.Task.IsCompleted);

            watcher.Resume();
            // Completes only if Resume lets the file written during the pause be raised.
            await created.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }
}
