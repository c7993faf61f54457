// Stand-in for Ragnar's TorrentStatus and TorrentState: a snapshot of a TorrentHandle
using System;

namespace Ragnar
{
    /// <summary>
    /// Holds only three states; libtorrent also has checking and finished states.
    /// </summary>
    public enum TorrentState
    {
        DownloadingMetadata,
        Downloading,
        Seeding,
    }

    public class TorrentStatus : IDisposable
    {
        public string Name { get; internal set; }

        public bool HasMetadata { get; internal set; }

        public bool Paused { get; internal set; }

        public TorrentState State { get; internal set; }

        public bool IsSeeding { get; internal set; }

        public int DownloadRate { get; internal set; }

        public float Progress { get; internal set; }

        public void Dispose()
        {
        }
    }
}
