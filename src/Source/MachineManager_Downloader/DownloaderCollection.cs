/*
 * Combines a set of downloaders into one average percentage, one average speed and a flag for when
 * all are done. Add subscribes to each downloader's PropertyChanged. A change to Complete or
 * PercentagePrecise triggers a full recompute of the percentages and the completion flag, and a
 * change to Speed recomputes the average speed. WaitForCompletion polls the Completed flag, so
 * callers add downloaders first and then await it.
 */
using MachineManager.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MachineManager.Downloader
{
    /// <summary>
    /// The download collection contains all available downloads and provides functions to manage them
    /// </summary>
    public class DownloadCollection : INotifyPropertyChanged
    {
        // Inner state
        private List<Downloader> downloads = new List<Downloader>();
        private string _Speed = string.Empty;
        private bool _Completed = false;
        private int _Percentage = 0;
        private float _PercentagePrecise = 0f;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Completed
        {
            get { return _Completed; }
            set
            {
                if (_Completed == value)
                {
                    return;
                }


                _Completed = value;
                OnPropertyChanged(PropertyNotificationArgs.Completed);
            }
        }

        /// <summary>
        /// The percentage currently available on the downloader task collection
        /// </summary>
        public int Percentage
        {
            get { return _Percentage; }
            set
            {
                if (_Percentage == value)
                {
                    return;
                }


                _Percentage = value;
                OnPropertyChanged(PropertyNotificationArgs.Percentage);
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


                _PercentagePrecise = value;
                OnPropertyChanged(PropertyNotificationArgs.PercentagePrecise);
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


                _Speed = value;
                OnPropertyChanged(PropertyNotificationArgs.Speed);
            }
        }

        /// <summary>
        /// The constructor
        /// </summary>
        public DownloadCollection()
        {
        }

        /// <summary>
        /// Adds a new task to the download collection to monitor its progress
        /// </summary>
        /// <param name="downloader">The downloader to monitor</param>
        public void Add(Downloader downloader)
        {
            downloader.PropertyChanged += Downloader_PropertyChanged;

            this.downloads.Add(downloader);
        }

        /// <summary>
        /// Polls every 50 ms rather than waiting on an event. It returns only after Update has seen
        /// every added downloader report Complete, so with no downloaders, or none raising the
        /// watched events, it keeps waiting.
        /// </summary>
        public async Task WaitForCompletion()
        {
            // Check if the downloads have completed
            while (this.Completed == false)
            {
                // Wait for the completion
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Matches the raw property names that Downloader raises from PropertyNotificationArgs and
        /// ignores all others; these events can arrive from a downloader's timer thread.
        /// </summary>
        private void Downloader_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Complete":
                case "PercentagePrecise":
                    Update();
                    break;
                case "Speed":
                    UpdateSpeed();
                    break;
            }
        }

        /// <summary>
        /// Averages SpeedBytes across all downloaders, idle or finished ones included; for example,
        /// 1,000 and 3,000 bytes/s give 2,000. The list is never empty here, because the handler is
        /// attached only by Add.
        /// </summary>
        private void UpdateSpeed()
        {
            var speeds = new List<long>();

            // Check each task in the queue
            foreach (var task in this.downloads)
            {
                speeds.Add(task.SpeedBytes);
            }

            this.Speed = Format.NumberToFilesize(speeds.Average());
        }

        /// <summary>
        /// Completion needs every downloader to be Complete. Percentages are weighted evenly
        /// whatever the file sizes, so 100 and 50 give 75. Convert.ToInt32 rounds half to even, so
        /// 62.5 becomes 62.
        /// </summary>
        private void Update()
        {
            bool complete = true;
            var percents = new List<float>();

            // Check each task in the queue
            foreach (var task in this.downloads)
            {
                complete = complete && task.Complete;

                // Add the percentage of the current download
                percents.Add(task.PercentagePrecise);
            }

            PercentagePrecise = percents.Average();
            Percentage = Convert.ToInt32(PercentagePrecise);
            Completed = complete;
        }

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
