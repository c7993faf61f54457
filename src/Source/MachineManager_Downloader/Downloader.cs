/*
 * Defines the download states, the contract that downloaders expose, and a base class that holds
 * the shared download properties and raises change notifications for data binding. A
 * System.Timers.Timer fires every 100 ms on a thread-pool thread. Each tick recomputes the speed
 * from byte counters that subclasses fill in, then rewrites the Status text from the current
 * State. Changes to State start and stop a stopwatch, so speed is timed only while downloading.
 * Subclasses override Start, Pause, Unpause, Cancel and the type-specific properties, whose base
 * versions throw NotImplementedException.
 */
using MachineManager.Helpers;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;

namespace MachineManager.Downloader
{
    /// <summary>
    /// Lifecycle values of a download; Downloading is the only state in which the base class
    /// measures speed, and Complete and Failed back the Complete and Failed flags.
    /// </summary>
    public enum States
    {
        Initializing,
        Checking,
        Resuming,
        Downloading,
        Paused,
        Stopped,
        Failed,
        Complete,
    }

    /// <summary>
    /// Contract shared by the HTTP and torrent downloads; Downloader implements the common members
    /// and leaves Start, Pause, Unpause, Cancel, Resume and the type descriptors to subclasses.
    /// </summary>
    public interface IDownloader
    {
        string Name { get; set; }
        string FromUrl { get; set; }
        string ToFolder { get; set; }
        string Path { get; set; }
        bool UseResume { get; set; }
        bool EnsureUniqueName { get; set; }
        States State { get; }
        string Status { get; }
        int Percentage { get; set; }
        float PercentagePrecise { get; set; }
        string StatusIconResourceName { get; }
        string Type { get; }
        string TypeIconResourceName { get; }
        string Speed { get; }
        long SpeedBytes { get; }
        bool Downloading { get; }
        bool Idle { get; }
        bool Complete { get; }
        bool Failed { get; }

        Task Download(string url, string folder);
        Task Start();

        bool Resumable { get; }
        Task Resume();

        bool Pausable { get; }
        Task Pause();
        Task Unpause();

        Task Cancel();

        void Delete();
    }

    public class Downloader : IDownloader, INotifyPropertyChanged
    {
        // Receives a update every 'timerInterval'
        Timer timer = new Timer();
        /// <summary>
        /// Tick period in milliseconds, used both for speed sampling and for refreshing Status.
        /// </summary>
        int timerInterval = 100;

        // Times the download duration every 'timerInterval' to calculate the speed
        Stopwatch sw = new Stopwatch();

        // Properties for calcuating download speed    
        public long numBytesReceivedLast = 0;
        /// <summary>
        /// Running byte count written by subclasses (WebDownloader sets it from progress events);
        /// numBytesReceivedLast holds the count at the previous speed sample, so their difference
        /// is the bytes received in the current sample window.
        /// </summary>
        public long numBytesReceivedTotal = 0;

        // Properties
        string _Name = null;
        string _FromUrl = null;
        string _ToFolder = null;
        string _Path = null;
        bool _UseResume = false;
        bool _EnsureUniqueName = false;
        /// <summary>
        /// Starts in Initializing, which WebDownloader.Start requires before it will begin a
        /// transfer.
        /// </summary>
        States _State = States.Initializing;
        string _Status = null;
        string _Speed = null;
        long _SpeedBytes = 0;
        int _Percentage = 0;
        float _PercentagePrecise = 0f;

        public event PropertyChangedEventHandler PropertyChanged;

        public Downloader()
        {
            Log.WriteLine("Downloader.Downloader()");

            // Start the update timer
            timer.Interval = timerInterval;
            timer.Start();
            // Nothing in these classes stops the timer, so ticks keep calling Update after the
            // download has ended.
            timer.Elapsed += Timer_Elapsed;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so property changes raised from here reach listeners off
        /// the UI thread.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Update the download speed
            CalculateSpeed();

            // Update this downloader with the new information
            Update();
        }

        /// <summary>
        /// Computes bytes per second over the window since the last sample. For example, 50,000 new
        /// bytes after 250 ms gives 50000 / 0.25 = 200,000 bytes/s. When no new bytes arrived, the
        /// stopwatch is not reset, so the next sample spans the longer interval and the previous
        /// Speed stays shown.
        /// </summary>
        private void CalculateSpeed()
        {
            // Download speed is only relevant for downloading state
            if (State == States.Downloading)
            {
                // Get the amount of miiliseconds that have passed
                long ms = sw.ElapsedMilliseconds;

                // Exact amount of bytes downloaded since last time
                long download = this.numBytesReceivedTotal - this.numBytesReceivedLast;

                // Requiring both values to be positive avoids dividing by zero elapsed time and
                // keeps the last speed instead of dropping it to zero between bursts.
                if (ms > 0 && download > 0)
                {
                    // Calculate the download speed per second
                    long speedBytes = (long)(download / (ms / 1000.0));

                    // Set the downloaded speed
                    this.SpeedBytes = speedBytes;
                    this.Speed = Format.NumberToFilesize(speedBytes);

                    // Update this downloader with the new information
                    Update();

                    // Begin a new sample window: remember the current byte count and restart
                    // timing from zero.
                    this.numBytesReceivedLast = this.numBytesReceivedTotal;
                    sw.Reset();
                    sw.Start();
                }
            }
        }

        /// <summary>
        /// Rebuilds Status from State. Setting State does not call this, so Status can lag State by
        /// up to one timer tick unless a subclass calls Update itself.
        /// </summary>
        public void Update()
        {
            switch (State)
            {
                case States.Initializing:
                    Status = "Initializing";
                    break;
                case States.Checking:
                    Status = "Checking";
                    break;
                case States.Resuming:
                    Status = "Resuming";
                    break;
                case States.Downloading:
                    // Speed stays null until the first successful speed sample, hence the
                    // placeholder.
                    Status = "Downloading: " + (Speed != null ? Speed : "---");
                    break;
                case States.Paused:
                    Status = "Paused";
                    break;
                case States.Stopped:
                    Status = "Stopped";
                    break;
                case States.Failed:
                    Status = "Failed";
                    break;
                case States.Complete:
                    Status = "Complete";
                    break;
            }
        }

        private void BytesReceived(long numBytesTotal)
        {
            this.numBytesReceivedTotal = numBytesTotal;
        }

        /// <summary>
        /// Delegates to the Files helper; WebDownloader calls this instead of Path.Combine when
        /// EnsureUniqueName is set.
        /// </summary>
        public string GetUniquePath(string directory, string filename)
        {
            return Files.GetUniquePath(directory, filename);
        }

        /// <summary>
        /// Like the other setters in this class, an ordinal-equal value returns early so no
        /// notification is raised for an unchanged value.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set
            {
                if (String.Equals(_Name, value, StringComparison.Ordinal))
                {
                    return;
                }


                _Name = value; OnPropertyChanged(PropertyNotificationArgs.Name);
            }
        }

        public string FromUrl
        {
            get { return _FromUrl; }
            set
            {
                if (String.Equals(_FromUrl, value, StringComparison.Ordinal))
                {
                    return;
                }


                _FromUrl = value; OnPropertyChanged(PropertyNotificationArgs.FromUrl);
            }
        }

        public string ToFolder
        {
            get { return _ToFolder; }
            set
            {
                if (String.Equals(_ToFolder, value, StringComparison.Ordinal))
                {
                    return;
                }


                _ToFolder = value; OnPropertyChanged(PropertyNotificationArgs.ToFolder);
            }
        }

        public string Path
        {
            get { return _Path; }
            set
            {
                if (String.Equals(_Path, value, StringComparison.Ordinal))
                {
                    return;
                }


                _Path = value; OnPropertyChanged(PropertyNotificationArgs.Path);
            }
        }

        public bool UseResume
        {
            get { return _UseResume; }
            set
            {
                if (_UseResume == value)
                {
                    return;
                }


                _UseResume = value;
                // The EnsureUniqueName getter depends on UseResume, so bindings to it must be told
                // to re-read it as well.
                OnPropertyChanged(PropertyNotificationArgs.EnsureUniqueName);
                OnPropertyChanged(PropertyNotificationArgs.UseResume);
            }
        }

        public bool EnsureUniqueName
        {
            // Enabling UseResume makes this read false without touching the stored flag, whose
            // value shows again once UseResume is cleared.
            get { return !UseResume && _EnsureUniqueName; }
            set
            {
                if (_EnsureUniqueName == value)
                {
                    return;
                }


                _EnsureUniqueName = value; OnPropertyChanged(PropertyNotificationArgs.EnsureUniqueName);
            }
        }

        /// <summary>
        /// Private backing property that raises every state-derived notification, plus one under
        /// its own name, only when the value actually changes.
        /// </summary>
        private States _state
        {
            get { return _State; }
            set
            {
                if (_State == value)
                {
                    return;
                }


                _State = value;
                OnPropertyChanged(PropertyNotificationArgs.State);
                OnPropertyChanged(PropertyNotificationArgs.StatusIconResourceName);
                OnPropertyChanged(PropertyNotificationArgs.Downloading);
                OnPropertyChanged(PropertyNotificationArgs.Idle);
                OnPropertyChanged(PropertyNotificationArgs.Complete);
                OnPropertyChanged(PropertyNotificationArgs.Failed);
                OnPropertyChanged(PropertyNotificationArgs._state);
            }
        }

        /// <summary>
        /// Wraps _state with stopwatch handling: entering Downloading starts the stopwatch and
        /// leaving it stops it, keeping the elapsed time, so speed samples count only downloading
        /// time. The derived notifications are raised again even when the value is unchanged.
        /// </summary>
        public States State
        {
            get
            {
                return _state;
            }
            set
            {
                if (_state != value)
                {
                    // Update buffer states
                    if (value == States.Downloading)
                    {
                        this.sw.Start();
                    }
                    if (_state == States.Downloading)
                    {
                        this.sw.Stop();
                    }

                    // Update the state
                    _state = value;
                }

                // Notify any listeners that the state might have changed
                OnPropertyChanged(PropertyNotificationArgs.StatusIconResourceName);
                OnPropertyChanged(PropertyNotificationArgs.Downloading);
                OnPropertyChanged(PropertyNotificationArgs.Idle);
                OnPropertyChanged(PropertyNotificationArgs.Complete);
                OnPropertyChanged(PropertyNotificationArgs.Failed);
                OnPropertyChanged(PropertyNotificationArgs.State);
            }
        }

        public string Status
        {
            get { return _Status; }
            private set
            {
                if (String.Equals(_Status, value, StringComparison.Ordinal))
                {
                    return;
                }


                _Status = value; OnPropertyChanged(PropertyNotificationArgs.Status);
            }
        }

        /// <summary>
        /// Maps each state to an icon resource key; all eight states are covered, so null appears
        /// only for a value outside the enum.
        /// </summary>
        public string StatusIconResourceName
        {
            get
            {
                // Initialize the newly formatted status information
                string status = null;

                switch (State)
                {
                    case States.Initializing:
                        status = "appbar_camera_flash";
                        break;
                    case States.Checking:
                        status = "appbar_progress";
                        break;
                    case States.Resuming:
                        status = "appbar_control_resume";
                        break;
                    case States.Downloading:
                        status = "appbar_download";
                        break;
                    case States.Paused:
                        status = "appbar_control_pause";
                        break;
                    case States.Stopped:
                        status = "appbar_control_stop";
                        break;
                    case States.Failed:
                        status = "appbar_stop";
                        break;
                    case States.Complete:
                        status = "appbar_check";
                        break;
                }

                return status;
            }
        }

        public string Speed
        {
            get { return _Speed; }
            set
            {
                if (String.Equals(_Speed, value, StringComparison.Ordinal))
                {
                    return;
                }


                _Speed = value; OnPropertyChanged(PropertyNotificationArgs.Speed);
            }
        }

        public long SpeedBytes
        {
            get { return _SpeedBytes; }
            set
            {
                if (_SpeedBytes == value)
                {
                    return;
                }


                _SpeedBytes = value; OnPropertyChanged(PropertyNotificationArgs.SpeedBytes);
            }
        }

        public bool Downloading
        {
            get { return State == States.Downloading; }
        }

        /// <summary>
        /// Idle is just the negation of Downloading, so Paused, Checking, Complete and every other
        /// state count as idle.
        /// </summary>
        public bool Idle
        {
            get { return !Downloading; }
        }

        public bool Complete
        {
            get { return State == States.Complete; }
        }

        public bool Failed
        {
            get { return State == States.Failed; }
        }

        /// <summary>
        /// The four type-specific descriptors throw here; both TorrentDownloader and WebDownloader
        /// override all four.
        /// </summary>
        public virtual string Type
        {
            get { throw new NotImplementedException(); }
        }

        public virtual string TypeIconResourceName
        {
            get { throw new NotImplementedException(); }
        }

        public virtual bool Resumable
        {
            get { throw new NotImplementedException(); }
        }

        public virtual bool Pausable
        {
            get { throw new NotImplementedException(); }
        }

        public int Percentage
        {
            get { return _Percentage; }
            set
            {
                if (_Percentage == value)
                {
                    return;
                }


                _Percentage = value; OnPropertyChanged(PropertyNotificationArgs.Percentage);
            }
        }

        public float PercentagePrecise
        {
            get { return _PercentagePrecise; }
            set
            {
                if (_PercentagePrecise == value)
                {
                    return;
                }


                _PercentagePrecise = value; OnPropertyChanged(PropertyNotificationArgs.PercentagePrecise);
            }
        }

        /// <summary>
        /// Stores the source and target, then returns the task from the subclass's Start.
        /// </summary>
        public Task Download(string url, string folder)
        {
            this.FromUrl = url;
            this.ToFolder = folder;

            return this.Start();
        }

        /// <summary>
        /// Removes whatever Path points at: a directory recursively (TorrentDownloader sets Path to
        /// the folder) or a single file. If neither exists, including when Path is null, nothing
        /// happens.
        /// </summary>
        public void Delete()
        {
            if (Directory.Exists(this.Path) == true)
            {
                Directory.Delete(this.Path, true);
            }
            else if (File.Exists(this.Path) == true)
            {
                File.Delete(this.Path);
            }
        }

        /// <summary>
        /// Base stubs throw NotImplementedException; subclasses override the operations they
        /// support.
        /// </summary>
        public virtual Task Resume()
        {
            throw new NotImplementedException();
        }

        public virtual Task Start()
        {
            throw new NotImplementedException();
        }

        public virtual Task Pause()
        {
            throw new NotImplementedException();
        }

        public virtual Task Unpause()
        {
            throw new NotImplementedException();
        }

        public virtual Task Cancel()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The delegate is copied to a local first, so a handler that unsubscribes on another
        /// thread between the null check and the call cannot cause a NullReferenceException.
        /// </summary>
        public virtual void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }
    }
}
