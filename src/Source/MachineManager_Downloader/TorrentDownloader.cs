/*
 * Downloads a torrent through the Ragnar library by polling the torrent's status every 100 ms
 * inside Start. The loop maps the torrent's paused, downloading and seeding flags onto the shared
 * States, copies progress into the percentage properties and publishes the reported download rate
 * as Speed. Pause and Unpause act on the handle that Start creates, and Cancel sets a flag that
 * the loop checks, so Start must already be running.
 */
using MachineManager.Helpers;
using Ragnar;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MachineManager.Downloader
{
    public class TorrentDownloader : Downloader
    {
        public override string Type { get; } = "Torrent Download";

        public override string TypeIconResourceName { get; } = "appbar_cloud_download";

        public override bool Pausable { get; } = true;

        public override bool Resumable { get; } = false;

        private TorrentHandle handle = null;
        /// <summary>
        /// Written by Cancel on the caller's thread and read by the polling loop; volatile makes
        /// the loop see the new value.
        /// </summary>
        private volatile bool cancelled = false;

        public override async Task Start()
        {
            // The session lives only for the duration of Start and is disposed when the loop
            // exits.
            using (var session = new Session())
            {
                this.State = States.Checking;

                // Listens for peers on a port in the range 6881 to 6889.
                session.ListenOn(6881, 6889);

                var arguments = new AddTorrentParams()
                {
                    SavePath = this.ToFolder,
                    Url = this.FromUrl
                };

                // The path where to torrent will be opened (for selective downloading, you normally should select this when building the torrent)
                this.Path = this.ToFolder;

                this.handle = session.AddTorrent(arguments);

                bool hasMetadata = false;
                // This first name is read before metadata may be available; the loop replaces it
                // once, when HasMetadata first becomes true.
                using (var t = handle.QueryStatus())
                {
                    this.Name = t.Name;
                }

                int lastDownloadRate = 0;
                while (true)
                {
                    if (this.cancelled == true)
                    {
                        this.State = States.Stopped;
                        break;
                    }

                    var s = handle.QueryStatus();

                    if (s.HasMetadata == true && hasMetadata == false)
                    {
                        hasMetadata = true;

                        this.Name = s.Name;
                    }

                    if (s.Paused == true && this.State != States.Paused)
                    {
                        this.State = States.Paused;
                    }
                    // Downloading is set only when the torrent reports that state and is not
                    // paused; setting it also starts the base stopwatch.
                    if (s.Paused == false && s.State == TorrentState.Downloading && this.State != States.Downloading)
                    {
                        this.State = States.Downloading;
                    }

                    // Progress is a fraction, so 0.425 gives Percentage 42 after truncation and
                    // PercentagePrecise 42.5.
                    this.Percentage = (int)(s.Progress * 100.0f);
                    this.PercentagePrecise = s.Progress * 100.0f;

                    // Once the torrent is seeding the loop stops with Complete, which ends Start
                    // and disposes the session.
                    if (s.IsSeeding == true)
                    {
                        this.State = States.Complete;
                        break;
                    }

                    // Speed comes from the torrent's own rate because this class never updates
                    // numBytesReceivedTotal, which leaves the base class's sampling with nothing
                    // to measure; Update is called so that Status shows the new rate at once.
                    if (lastDownloadRate != s.DownloadRate)
                    {
                        lastDownloadRate = s.DownloadRate;
                        this.Speed = Format.NumberToFilesize(s.DownloadRate);

                        // Update the downloader
                        Update();
                    }

                    await Task.Delay(100);
                }
            }
        }

        /// <summary>
        /// handle is null until Start has added the torrent, so calling this earlier throws
        /// NullReferenceException.
        /// </summary>
        public override Task Pause()
        {
            this.handle.Pause();
            return Task.CompletedTask;
        }

        public override Task Unpause()
        {
            this.handle.Resume();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only raises the flag; the polling loop notices it within about one 100 ms delay and sets
        /// Stopped.
        /// </summary>
        public override Task Cancel()
        {
            this.cancelled = true;
            return Task.CompletedTask;
        }
    }
}
