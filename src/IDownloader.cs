namespace ApplicationUpdater
{
  internal interface IDownloader
  {
    /// <summary>
    /// Downloads a file into memory.
    /// </summary>
    /// <param name="address">Address of the file.</param>
    /// <returns>The content of the file.</returns>
    byte[] DownloadFile(string address);

    /// <summary>
    /// Downloads a file into a local file.
    /// </summary>
    /// <param name="address">Address of the file.</param>
    /// <param name="localPath">Path of the local file to write.</param>
    void DownloadFile(string address, string localPath);
  }
}
