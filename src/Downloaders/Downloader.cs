using System.IO;
using System.Net;

namespace ApplicationUpdater.Downloaders
{
  /// <summary>
  /// Reads a file from its source and notifies the updater of the progress.
  /// </summary>
  internal abstract class Downloader : IDownloader
  {
    private readonly Updater notifier;

    protected Downloader(Updater notifier)
    {
      this.notifier = notifier;
    }

    public byte[] DownloadFile(string address)
    {
      using (MemoryStream memoryStream = new MemoryStream())
      {
        Download(address, memoryStream);
        return memoryStream.ToArray();
      }
    }

    public void DownloadFile(string address, string localPath)
    {
      using (FileStream fileStream = new FileStream(localPath, FileMode.Create))
      {
        Download(address, fileStream);
      }
    }

    /// <summary>
    /// Opens the file to download.
    /// </summary>
    /// <param name="address">Address of the file.</param>
    /// <param name="size">Size of the file in bytes.</param>
    /// <returns>Stream with the content of the file.</returns>
    protected abstract Stream Open(string address, out long size);

    protected static Stream Open(WebRequest request, out long size)
    {
      WebResponse response = request.GetResponse();
      size = response.ContentLength;
      return response.GetResponseStream();
    }

    private void Download(string address, Stream destination)
    {
      long size;
      using (Stream source = Open(address, out size))
      {
        notifier.OnFileDownloadStart(new FileDownloadStartEventArgs((int)size));
        byte[] buffer = new byte[8192];
        int downloaded = 0;
        int count;
        while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
        {
          destination.Write(buffer, 0, count);
          downloaded += count;
          notifier.OnFileDownloading(new FileDownloadingEventArgs((int)size, downloaded));
        }
      }
      notifier.OnFileDownloadEnd(new FileDownloadEndEventArgs(false));
    }
  }
}
