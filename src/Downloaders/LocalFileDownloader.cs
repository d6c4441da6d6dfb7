using System.IO;

namespace ApplicationUpdater.Downloaders
{
  /// <summary>
  /// Downloads files from a local or network folder.
  /// </summary>
  internal sealed class LocalFileDownloader : Downloader
  {
    public LocalFileDownloader(Updater notifier)
      : base(notifier)
    {
    }

    protected override Stream Open(string address, out long size)
    {
      FileStream fileStream = File.OpenRead(address);
      size = fileStream.Length;
      return fileStream;
    }
  }
}
