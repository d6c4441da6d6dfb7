/*
 * Event arguments carrying the size of a file about to be downloaded, as an int.
 */
using System;

namespace ApplicationUpdater
{
  sealed internal class FileDownloadStartEventArgs : EventArgs
  {
    public FileDownloadStartEventArgs(int fileSize)
    {
      this.FileSize = fileSize;
    }

    public int FileSize
    {
      get;
      private set;
    }
  }
}
