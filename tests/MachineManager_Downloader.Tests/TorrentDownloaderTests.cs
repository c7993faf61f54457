/*
 * Tests TorrentDownloader against the local Server, which acts as the web seed named in a .torrent
 * written by hand to a temporary file. The tests cover a full download, pause and resume, and
 * cancel.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace MachineManager.Downloader.Tests
{
    public class TorrentDownloaderTests : IDisposable
    {
        private Server server = new Server();
        private string torrent = Path.GetTempFileName();

        // Writes a .torrent for file.bin whose web seed is the given url-list
        private void WriteTorrent(string urlList)
        {
            // With the 64 KB Content, info comes out as d6:lengthi65536e4:name8:file.bine; the
            // caller passes url-list already bencoded, as a string or as a list.
            File.WriteAllText(this.torrent, "d8:url-list" + urlList + "4:infod6:lengthi" + Server.Content.Length + "e4:name8:file.binee");
        }

        // Starts a download from the slow web seed and waits until it is downloading
        private async Task<Task> StartSlow(TorrentDownloader downloader)
        {
            string seed = this.server.Url + "slow/";
            // Encodes the seed as a bare bencoded string, <length>:<text>. Because the seed ends
            // in a slash, the handle appends the name and fetches /slow/file.bin.
            this.WriteTorrent(seed.Length + ":" + seed);
            var download = downloader.Download(this.torrent, this.server.Folder);
            await Server.Until(() => downloader.State == States.Downloading);
            return download;
        }

        [Fact]
        public async Task DownloadEndsComplete()
        {
            // Here url-list is a one-item list, the other shape the handle accepts. The server url
            // ends in a slash, so file.bin is fetched from its root.
            this.WriteTorrent("l" + this.server.Url.Length + ":" + this.server.Url + "e");
            var downloader = new TorrentDownloader();

            await downloader.Download(this.torrent, this.server.Folder);

            Assert.Equal(States.Complete, downloader.State);
            Assert.Equal(100, downloader.Percentage);
            Assert.Equal("file.bin", downloader.Name);
            Assert.Equal(Server.Content, File.ReadAllBytes(Path.Combine(this.server.Folder, "file.bin")));
        }

        [Fact]
        public async Task PauseStaysPausedUntilUnpause()
        {
            var downloader = new TorrentDownloader();
            var download = await this.StartSlow(downloader);

            await downloader.Pause();
            await Server.Until(() => downloader.State == States.Paused);
            // Waits a while after the pause to show that the state does not drift back to
            // Downloading on its own.
            await Task.Delay(300);
            Assert.Equal(States.Paused, downloader.State);

            await downloader.Unpause();
            await Server.Until(() => downloader.State == States.Downloading);
            await download;
            Assert.Equal(States.Complete, downloader.State);
        }

        [Fact]
        public async Task CancelEndsStopped()
        {
            var downloader = new TorrentDownloader();
            var download = await this.StartSlow(downloader);

            await downloader.Cancel();
            await download;

            Assert.Equal(States.Stopped, downloader.State);
        }

        public void Dispose()
        {
            this.server.Dispose();
            File.Delete(this.torrent);
        }
    }
}
