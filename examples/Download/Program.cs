/*
 * Command-line example that downloads each given url into one folder. Urls ending in .torrent get
 * a torrent downloader and all others a web downloader. Every downloader joins a shared
 * collection, whose Percentage and Speed changes are printed. The tasks returned by Download are
 * awaited together before each downloader's final status is printed.
 */
using MachineManager.Downloader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Download
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // A folder and at least one url are needed
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Download.exe <folder> <url> [<url>...]");
                return;
            }

            // Print the collection's progress as it changes
            var collection = new DownloadCollection();
            collection.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "Percentage" || e.PropertyName == "Speed")
                {
                    Console.WriteLine("{0}% at {1}/s", collection.Percentage, collection.Speed);
                }
            };

            // Start a download for each url, a torrent's or a web one
            var downloaders = new List<Downloader>();
            var downloads = new List<Task>();
            foreach (var url in args.Skip(1))
            {
                // Only the ending is checked, so a url such as x.torrent?id=1 goes to the web
                // downloader.
                Downloader downloader = url.EndsWith(".torrent") ? (Downloader)new TorrentDownloader() : new WebDownloader();
                downloader.EnsureUniqueName = true;
                collection.Add(downloader);
                downloaders.Add(downloader);
                downloads.Add(downloader.Download(url, args[0]));
            }

            // Wait until all the downloads have ended
            try
            {
                // Wait wraps the failures of the joined task in one AggregateException, so every
                // faulted download is reported below, not just the first.
                Task.WhenAll(downloads).Wait();
            }
            catch (AggregateException e)
            {
                foreach (var error in e.InnerExceptions)
                {
                    Console.WriteLine(error.Message);
                }
            }

            foreach (var downloader in downloaders)
            {
                downloader.Update();
                Console.WriteLine("{0}: {1} at '{2}': {3}", downloader.Type, downloader.Name, downloader.Path, downloader.Status);
            }
        }
    }
}
