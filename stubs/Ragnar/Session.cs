// Stand-in for Ragnar's Session: no peers, each torrent comes through its web seed
using System;
using System.Collections.Generic;

namespace Ragnar
{
    public class AddTorrentParams
    {
        public string SavePath { get; set; }

        public string Url { get; set; }
    }

    public class Session : IDisposable
    {
        private List<TorrentHandle> handles = new List<TorrentHandle>();

        /// <summary>
        /// Opens no port, unlike Ragnar, which listens on the range.
        /// </summary>
        public void ListenOn(int lowerPort, int upperPort)
        {
            // No peer connects to the stand-in
        }

        public TorrentHandle AddTorrent(AddTorrentParams arguments)
        {
            var handle = new TorrentHandle(arguments);
            this.handles.Add(handle);
            return handle;
        }

        public void Dispose()
        {
            // Stop the transfers of every torrent
            foreach (var handle in this.handles)
            {
                handle.Stop();
            }
        }
    }
}
