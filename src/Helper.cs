/*
 * Shared helpers: choosing a downloader from the form of the server address, turning dotted
 * version text into numbers, rewriting the server address in the client settings file, and
 * deciding whether a server version is newer than an installed one.
 */
using ApplicationUpdater.Downloaders;
using ApplicationUpdater.Resources;
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace ApplicationUpdater
{
  internal static class Helper
  {
    public static IDownloader CreateDownloader(string serverPath, Updater notifier)
    {
      // Tested in this order: an address starting with "http" (which also covers "https"), then
      // "file", then a rooted local path; anything else is rejected.
      if (serverPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
      {
        return new HttpDownloader(notifier);
      }
      else if (serverPath.StartsWith("file", StringComparison.OrdinalIgnoreCase))
      {
        return new FileDownloader(notifier);
      }
      else if (Path.IsPathRooted(serverPath))
      {
        return new LocalFileDownloader(notifier);
      }
      else
        throw new UpdateException(Resources.Resources.BadUpdatePath);
    }

    public static int[] ParseVersion(string versionText)
    {
      // Empty parts are dropped, so "1..2." gives [1, 2]; a non-numeric part makes int.Parse throw
      // FormatException.
      string[] array = versionText.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
      int[] version = new int[array.Length];
      for (int i = 0; i < version.Length; i++)
      {
        version[i] = int.Parse(array[i], CultureInfo.InvariantCulture);
      }
      return version;
    }

    /// <summary>
    /// Изменяет адрес сервера в файле настроек.
    /// </summary>
    /// <param name="fileName">Путь к файлу настроек.</param>
    /// <param name="newServer">Новый адрес сервера.</param>
    public static void ChangeServer(string fileName, string newServer)
    {
      XmlDocument doc = new XmlDocument();
      // A null resolver stops external DTDs and entities from being fetched while loading.
      doc.XmlResolver = null;
      try
      {
        doc.Load(fileName);
        // Only top-level nodes are searched, so Programs must be the document root.
        foreach (XmlNode node in doc.ChildNodes)
        {
          if (node.Name == "Programs")
          {
            node.Attributes["Server"].Value = newServer;
          }
        }
        doc.Save(fileName);
      }
      catch (IOException ex)
      {
        throw new UpdateException(Resources.Resources.SettingsReadFailed, ex);
      }
      catch (XmlException ex)
      {
        throw new UpdateException(Resources.Resources.SettingsReadFailed, ex);
      }
    }

    /// <summary>
    /// Сравнивает состав версий программ указанных в манифесте клиента 
    /// и с манифесте сервера
    /// </summary>
    public static bool CompareVersions(int[] programVersion, int[] updateVersion)
    {
      // Returns true only when the update is newer. Parts are compared left to right and the first
      // difference decides, e.g. [1, 3] against [1, 2, 9] is false at the second part; extra
      // installed parts are ignored.
      for (int i = 0; i < programVersion.Length && i < updateVersion.Length; i++)
      {
        if (programVersion[i] < updateVersion[i])
        {
          return true;
        }
        if (programVersion[i] > updateVersion[i])
        {
          return false;
        }
      }
      // Parts that only the update version has count against an installed 0.
      for (int i = programVersion.Length; i < updateVersion.Length; i++)
      {
        if (updateVersion[i] > 0)
        {
          return true;
        }
      }
      return false;
    }
  }
}
