/*
 * Downloads a single file over HTTP with WebClient. Start checks that FromUrl and ToFolder are
 * set, derives a file name from the URL, picks the target path, creates the folder and awaits the
 * transfer in the Downloading state. Progress events feed the percentage properties and the byte
 * counter that the base class uses for speed. The completion event sets the final state to
 * Stopped, Failed or Complete, and Cancel asks WebClient to abort, which also surfaces through
 * that event.
 */
using MachineManager.Helpers;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MachineManager.Downloader
{
    public class WebDownloader : Downloader
    {
        public override string Type { get; } = "HTTP Download";

        public override string TypeIconResourceName { get; } = "appbar_download";

        // WebClient can neither pause nor resume a download
        public override bool Pausable { get; } = false;

        public override bool Resumable { get; } = false;

        private WebClient client = new WebClient();

        public WebDownloader() : base()
        {
        }

        public override async Task Start()
        {
            Log.WriteLine("WebDownloader.Start()");

            // Validate the state of variables
            if (this.FromUrl == null)
            {
                throw new Exception("FromUrl must be set before downloading.");
            }
            if (this.ToFolder == null)
            {
                throw new Exception("ToFolder must be set before downloading.");
            }

            // Try to figure out a path for the file or directory
            this.Name = System.IO.Path.GetFileName(this.FromUrl.Split('?')[0]);
            // An empty name is accepted only when a unique path is requested; EnsureUniqueName
            // always reads false while UseResume is set.
            if (this.Name.Length == 0 && this.EnsureUniqueName == false)
            {
                throw new Exception(String.Format("Could not find out file name for url: '{0}'", this.FromUrl));
            }

            // Create a unique path if requested
            if (this.EnsureUniqueName == true)
            {
                this.Path = GetUniquePath(this.ToFolder, this.Name);
            }
            else
            {
                this.Path = System.IO.Path.Combine(this.ToFolder, this.Name);
            }

            // Create the directory for downloading if it does not exist already
            if (!Directory.Exists(this.ToFolder))
            {
                Directory.CreateDirectory(this.ToFolder);
            }

            // The inital state should be 'Intializing'
            if (this.State != States.Initializing)
            {
                throw new Exception("To start the download must be in the Initializing state");
            }

            // A fresh client is created for each start, and its handlers are attached before the
            // transfer begins so no progress event is missed.
            client = new WebClient();

            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            client.DownloadProgressChanged += Client_DownloadProgressChanged;

            Log.WriteLine("Starting the download of '{0}' to '{1}'", FromUrl, Path);
            // Entering Downloading also starts the base stopwatch for speed sampling.
            this.State = States.Downloading;

            try
            {
                await client.DownloadFileTaskAsync(new Uri(FromUrl), Path);
            }
            catch (WebException e)
            {
                Log.WriteLine("Error while downloading '{0}' to '{1}': '{2}'", FromUrl, Path, e.Message);
                // The completion handler may already have set Stopped or Failed; this guard keeps
                // that result instead of overwriting it.
                if (this.State == States.Downloading)
                {
                    this.State = States.Failed;
                }
            }
        }

        public override async Task Cancel()
        {
            // Cancellation is requested only mid-transfer; in any other state the call does
            // nothing.
            if (State == States.Downloading)
            {
                client.CancelAsync();
            }
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Percentage = e.ProgressPercentage;
            // Gives an exact percentage from the byte counts, so 512 of 2,048 bytes gives 25,
            // while Percentage takes WebClient's integer value.
            PercentagePrecise = (float)e.BytesReceived / e.TotalBytesToReceive * 100f;

            // Feeds the base class's speed calculation on the next timer tick.
            this.numBytesReceivedTotal = e.BytesReceived;
        }

        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cancelled is checked before Error, so a cancelled transfer ends as Stopped rather
            // than Failed.
            if (e.Cancelled == true)
            {
                Log.WriteLine("Download canceled");

                this.State = States.Stopped;
            }
            else if (e.Error != null)
            {
                Log.WriteLine("Error while downloading '{0}' to '{1}': '{2}'", FromUrl, Path, e.Error.Message);

                this.State = States.Failed;
            }
            else
            {
                Log.WriteLine("Download completed");

                this.State = States.Complete;
            }
        }
    }
}
