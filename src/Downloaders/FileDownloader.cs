using System.IO;
using System.Net;

namespace ApplicationUpdater.Downloaders
{
  /// <summary>
  /// Downloads files from file:// URIs.
  /// </summary>
  internal sealed class FileDownloader : Downloader
  {
    public FileDownloader(Updater notifier)
      : base(notifier)
    {
    }

    protected override Stream Open(string address, out long size)
    {
      return Open(WebRequest.Create(address), out size);
    }
  }
}
