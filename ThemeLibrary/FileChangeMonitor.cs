/*
 * Watches one file on disk and reports edits only after they settle. SetFile points a
 * FileSystemWatcher at the file's directory, filtered to its name. Each Changed or Renamed event
 * records the path and restarts a one-shot timer, so a burst of saves produces a single
 * FileChanged call DebounceDelay milliseconds after the last event. The timer callback raises
 * FileChanged on the WPF application dispatcher when one exists and the callback is off its
 * thread, and directly otherwise.
 */
using System;
using System.IO;
using System.Timers;

namespace ThemeLibrary
{
    class FileChangeMonitor : IDisposable
    {
        private FileSystemWatcher _watcher;
        private string _watchedFilePath;
        private readonly System.Timers.Timer _debounceTimer;
        /// <summary>
        /// Path from the latest watcher event. It is read when the timer fires and is never cleared
        /// once set.
        /// </summary>
        private string _lastChangedFile;

        public event Action<string> FileChanged;

        /// <summary>
        /// Debounce delay in milliseconds
        /// </summary>
        public double DebounceDelay
        {
            // This is copied into the timer interval on every event, so it must stay positive,
            // because Timer.Interval rejects zero or negative values.
            get; set;
        } = 300; 

        public FileChangeMonitor(string initialFilePath)
        {
            // Setup debounce timer
            _debounceTimer = new System.Timers.Timer { AutoReset = false };
            // The timer is set up before SetFile because SetFile enables events right away and
            // OnChanged uses the timer.
            _debounceTimer.Elapsed += DebounceElapsed;
            SetFile(initialFilePath);
        }

        public void SetFile(string filePath)
        {
            // Both checks run before the old watcher is disposed, so a bad path throws and leaves
            // the previous watch active.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be empty.");

            if (!File.Exists(filePath))
                throw new FileNotFoundException("The specified file does not exist.", filePath);

            _watcher?.Dispose();
            _watchedFilePath = Path.GetFullPath(filePath);
            var directory = Path.GetDirectoryName(_watchedFilePath);
            var filename = Path.GetFileName(_watchedFilePath);

            _watcher = new FileSystemWatcher(directory, filename)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
                EnableRaisingEvents = true
            };

            _watcher.Changed += OnChanged;
            _watcher.Renamed += OnChanged;
            Console.WriteLine("Now watching: " + _watchedFilePath);
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            _lastChangedFile = e.FullPath;
            _debounceTimer.Stop();
            _debounceTimer.Interval = DebounceDelay; // *reset timer*
            // Stop followed by Start restarts the countdown. With the default 300, events at 0,
            // 100 and 250 ms give one firing at about 550 ms.
            _debounceTimer.Start();
        }

        private void DebounceElapsed(object sender, ElapsedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_lastChangedFile))
            {
                var appDispatcher = System.Windows.Application.Current?.Dispatcher;

                // System.Timers.Timer raises Elapsed on a thread-pool thread, so without this hop
                // the handlers would touch WPF objects off the UI thread.
                if (appDispatcher != null && !appDispatcher.CheckAccess())
                {
                    appDispatcher.BeginInvoke(new Action(() =>
                    {
                        // The field is read when the queued delegate runs, so if a newer event
                        // arrives in between, its path is reported instead.
                        FileChanged?.Invoke(_lastChangedFile);
                    }));
                }
                else
                {
                    FileChanged?.Invoke(_lastChangedFile);
                }
            }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _debounceTimer?.Dispose();
        }
    }
}
