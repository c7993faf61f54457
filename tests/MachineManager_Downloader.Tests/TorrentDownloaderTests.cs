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
        private TorrentDownloader Torrent(string urlList)
        {
            File.WriteAllText(this.torrent, "d8:url-list" + urlList + "4:infod6:lengthi" + Server.Content.Length + "e4:name8:file.binee");
            return new TorrentDownloader();
        }

        [Fact]
        public async Task DownloadEndsComplete()
        {
            var downloader = this.Torrent("l" + this.server.Url.Length + ":" + this.server.Url + "e");

            await downloader.Download(this.torrent, this.server.Folder);

            Assert.Equal(States.Complete, downloader.State);
            Assert.Equal(100, downloader.Percentage);
            Assert.Equal("file.bin", downloader.Name);
            Assert.Equal(Server.Content, File.ReadAllBytes(Path.Combine(this.server.Folder, "file.bin")));
        }

        [Fact]
        public async Task PauseStaysPausedUntilUnpause()
        {
            string seed = this.server.Url + "slow/";
            var downloader = this.Torrent(seed.Length + ":" + seed);
            var download = downloader.Download(this.torrent, this.server.Folder);
            await Server.Until(() => downloader.State == States.Downloading);

            await downloader.Pause();
            await Server.Until(() => downloader.State == States.Paused);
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
            string seed = this.server.Url + "slow/";
            var downloader = this.Torrent(seed.Length + ":" + seed);
            var download = downloader.Download(this.torrent, this.server.Folder);
            await Server.Until(() => downloader.State == States.Downloading);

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
