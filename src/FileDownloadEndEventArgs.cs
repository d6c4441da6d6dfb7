/*
 * Event arguments telling only whether a download ended with an error.
 */
using System;

namespace ApplicationUpdater
{
  sealed internal class FileDownloadEndEventArgs : EventArgs
  {
    public FileDownloadEndEventArgs(bool error)
    {
      this.Error = error;
    }

    public bool Error
    {
      get;
      private set;
    }
  }
}
