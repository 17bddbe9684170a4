using System;

namespace BrineNo.Interfaces
{
    /// <summary>
    /// Outcome of an IDownloader download: whether the file was saved, where, and the platform's
    /// id for the download.
    /// </summary>
    public class DownloadEventArgs : EventArgs
    {
        /// <summary>
        /// Complete is another name for Success; callers test for either.
        /// </summary>
        public enum DownloadStatus
        {
            Success,
            Fail,
            Complete = Success
        }

        public DownloadEventArgs(DownloadStatus status, string filePath, long downloadId)
        {
            FileSaved = status;
            FilePath = filePath;
            DownloadId = downloadId;
        }

        public DownloadStatus FileSaved { get; }

        public string FilePath { get; }

        public long DownloadId { get; }
    }
}
