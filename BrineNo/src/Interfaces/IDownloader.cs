/*
 * Starts a download from a url into a folder; OnFileDownloaded delivers DownloadEventArgs to
 * subscribers.
 */
using System;

namespace BrineNo.Interfaces
{
    public interface IDownloader
    {
        void DownloadFile(string url, string folder, string downloadTitle = "BRINENO Download");

        event EventHandler<DownloadEventArgs> OnFileDownloaded;
    }
}
