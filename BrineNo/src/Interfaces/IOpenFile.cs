/*
 * Opens a file given by path, by download id, or by download event arguments.
 */
namespace BrineNo.Interfaces
{
    public interface IOpenFile
    {
        void OpenFile(string filePath);
        void OpenFile(long downloadId);
        void OpenFile(DownloadEventArgs eventArgs);
    }
}
