/*
 * Event arguments for download progress: total file size and bytes received so far, from which a
 * progress fraction can be taken.
 */
using System;

namespace ApplicationUpdater
{
  sealed internal class FileDownloadingEventArgs : EventArgs
  {
    public FileDownloadingEventArgs(int fileSize, int downloadedByteCount)
    {
      this.DownloadedByteCount = downloadedByteCount;
      this.FileSize = fileSize;
    }

    public int FileSize
    {
      get;
      private set;
    }

    public int DownloadedByteCount
    {
      get;
      private set;
    }
  }
}
