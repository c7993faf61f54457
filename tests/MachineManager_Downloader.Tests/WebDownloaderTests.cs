/*
 * Tests WebDownloader, alone and in a DownloadCollection, against the local Server. The tests
 * cover a completed download, checks on its settings, unique names in a shared folder, cancel and
 * delete. After awaiting Download, the tests still poll with Until for the end state.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace MachineManager.Downloader.Tests
{
    public class WebDownloaderTests : IDisposable
    {
        private Server server = new Server();

        [Fact]
        public async Task DownloadEndsCompleteAndCompletesTheCollection()
        {
            var collection = new DownloadCollection();
            var downloader = new WebDownloader();
            collection.Add(downloader);

            // The query part ?id=1 is absent from the expected Name and Path, so the file name
            // comes from the url's path alone.
            await downloader.Download(this.server.Url + "file.bin?id=1", this.server.Folder);
            await Server.Until(() => collection.Completed && downloader.Percentage == 100);

            await collection.WaitForCompletion();
            Assert.Equal(States.Complete, downloader.State);
            Assert.Equal("file.bin", downloader.Name);
            Assert.Equal(Path.Combine(this.server.Folder, "file.bin"), downloader.Path);
            Assert.Equal(Server.Content, File.ReadAllBytes(downloader.Path));
        }

        [Fact]
        public async Task StartChecksItsSettingsAndFailsOnAMissingFile()
        {
            // Start must throw without FromUrl and also without ToFolder. The third call gives a
            // url with no file name and no EnsureUniqueName, and it must throw too.
            await Assert.ThrowsAsync<Exception>(() => new WebDownloader() { ToFolder = this.server.Folder }.Start());
            await Assert.ThrowsAsync<Exception>(() => new WebDownloader() { FromUrl = this.server.Url + "file.bin" }.Start());
            await Assert.ThrowsAsync<Exception>(() => new WebDownloader().Download(this.server.Url, this.server.Folder));

            var missing = new WebDownloader();
            // A 404 does not throw from Download; the failure shows only later, as the Failed
            // state.
            await missing.Download(this.server.Url + "missing", this.server.Folder);
            await Server.Until(() => missing.State == States.Failed);
        }

        [Fact]
        public async Task EnsureUniqueNameKeepsTheFirstFile()
        {
            var first = new WebDownloader() { EnsureUniqueName = true };
            await first.Download(this.server.Url + "file.bin", this.server.Folder);
            await Server.Until(() => first.Complete);
            var second = new WebDownloader() { EnsureUniqueName = true };
            await second.Download(this.server.Url + "file.bin", this.server.Folder);
            await Server.Until(() => second.Complete);

            // A url without a file name still gets a free path in the folder
            var nameless = new WebDownloader() { EnsureUniqueName = true };
            await nameless.Download(this.server.Url, this.server.Folder);
            await Server.Until(() => nameless.Complete);

            // The second file is named by counting up from 1 to the first free " (n)" before the
            // extension, so file.bin becomes file (1).bin.
            Assert.Equal(Path.Combine(this.server.Folder, "file (1).bin"), second.Path);
            Assert.Equal(this.server.Folder, Path.GetDirectoryName(nameless.Path));
            // Three files are expected: file.bin, file (1).bin and the nameless download's file,
            // so none overwrote another.
            Assert.Equal(3, Directory.GetFiles(this.server.Folder).Length);
            Assert.Equal(Server.Content, File.ReadAllBytes(first.Path));
        }

        [Fact]
        public async Task CancelEndsStopped()
        {
            var downloader = new WebDownloader();
            var download = downloader.Download(this.server.Url + "slow/file.bin", this.server.Folder);
            // Waits for some progress so the cancel hits a transfer in flight; the slow path
            // leaves about 1.3 s for this.
            await Server.Until(() => downloader.Percentage > 0);

            await downloader.Cancel();

            await Server.Until(() => downloader.State == States.Stopped);
        }

        [Fact]
        public async Task DeleteRemovesTheFile()
        {
            var downloader = new WebDownloader();
            await downloader.Download(this.server.Url + "file.bin", this.server.Folder);
            await Server.Until(() => downloader.Complete);

            downloader.Delete();

            Assert.False(File.Exists(downloader.Path));
        }

        public void Dispose()
        {
            this.server.Dispose();
        }
    }
}
