// Stand-in for Ragnar's TorrentHandle: reads the .torrent's bencode for info.name,
// info.length and url-list, then fetches the content from the first web seed (BEP 19)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ragnar
{
    public class TorrentHandle
    {
        private AddTorrentParams arguments;
        private ManualResetEventSlim running = new ManualResetEventSlim(true);
        private volatile bool stopped = false;
        private volatile string name = null;
        private volatile bool paused = false;
        private volatile TorrentState state = TorrentState.DownloadingMetadata;
        private volatile int downloadRate = 0;
        private volatile float progress = 0f;

        internal TorrentHandle(AddTorrentParams arguments)
        {
            this.arguments = arguments;
            Task.Run(() => this.Work());
        }

        public TorrentStatus QueryStatus()
        {
            return new TorrentStatus()
            {
                Name = this.name,
                HasMetadata = this.state != TorrentState.DownloadingMetadata,
                Paused = this.paused,
                State = this.state,
                IsSeeding = this.state == TorrentState.Seeding,
                DownloadRate = this.paused ? 0 : this.downloadRate,
                Progress = this.progress
            };
        }

        /// <summary>
        /// Pause takes effect at once in this stub, whereas libtorrent pauses asynchronously and
        /// reports it later in the status.
        /// </summary>
        public void Pause()
        {
            this.paused = true;
            this.running.Reset();
        }

        public void Resume()
        {
            this.paused = false;
            this.running.Set();
        }

        internal void Stop()
        {
            this.stopped = true;
            this.running.Set();
        }

        private void Work()
        {
            try
            {
                // Read the metadata from the .torrent at a path or a url
                string url = this.arguments.Url;
                byte[] torrent = File.Exists(url) ? File.ReadAllBytes(url) : new WebClient().DownloadData(url);
                int position = 0;
                var metadata = (Dictionary<string, object>)Decode(torrent, ref position);
                var info = (Dictionary<string, object>)metadata["info"];
                long length = (long)info["length"];
                string seed = metadata["url-list"] as string ?? (string)((List<object>)metadata["url-list"])[0];
                this.name = (string)info["name"];
                if (seed.EndsWith("/"))
                {
                    seed += Uri.EscapeDataString(this.name);
                }
                this.state = TorrentState.Downloading;

                // Fetch the content from the web seed into SavePath
                Directory.CreateDirectory(this.arguments.SavePath);
                using (var response = WebRequest.Create(seed).GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = File.Create(Path.Combine(this.arguments.SavePath, this.name)))
                {
                    var buffer = new byte[16384];
                    var watch = Stopwatch.StartNew();
                    long received = 0;
                    long receivedLast = 0;
                    int read;
                    while (this.running.Wait(Timeout.Infinite) && !this.stopped && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        received += read;
                        this.progress = (float)received / length;

                        // Measure the rate about twice a second
                        if (watch.ElapsedMilliseconds >= 500)
                        {
                            this.downloadRate = (int)((received - receivedLast) * 1000 / watch.ElapsedMilliseconds);
                            receivedLast = received;
                            watch.Restart();
                        }
                    }
                    if (!this.stopped && received != length)
                    {
                        throw new IOException("The web seed sent " + received + " of " + length + " bytes");
                    }
                }
                this.downloadRate = 0;
                if (!this.stopped)
                {
                    // Seeding here ends the work with nothing uploaded, whereas libtorrent would
                    // go on serving the data to peers in this state.
                    this.state = TorrentState.Seeding;
                }
            }
            catch (Exception)
            {
                // As libtorrent does, a torrent with an error is paused
                this.paused = true;
            }
        }

        private static object Decode(byte[] data, ref int position)
        {
            char type = (char)data[position];
            if (type == 'd' || type == 'l')
            {
                // A dictionary or a list runs until its 'e'
                var dictionary = new Dictionary<string, object>();
                var list = new List<object>();
                position++;
                while (data[position] != 'e')
                {
                    object item = Decode(data, ref position);
                    if (type == 'd')
                    {
                        dictionary[(string)item] = Decode(data, ref position);
                    }
                    else
                    {
                        list.Add(item);
                    }
                }
                position++;
                return type == 'd' ? (object)dictionary : list;
            }
            if (type == 'i')
            {
                // An integer is 'i<digits>e'
                int end = Array.IndexOf(data, (byte)'e', position);
                long number = long.Parse(Encoding.ASCII.GetString(data, position + 1, end - position - 1));
                position = end + 1;
                return number;
            }

            // A string is '<length>:<bytes>'
            int colon = Array.IndexOf(data, (byte)':', position);
            int size = int.Parse(Encoding.ASCII.GetString(data, position, colon - position));
            position = colon + 1 + size;
            return Encoding.UTF8.GetString(data, colon + 1, size);
        }
    }
}
