/*
 * Extracts a zip archive into the program folder with the Ionic.Zip library, overwriting existing
 * files and skipping any entry whose path would land outside that folder.
 */
using System;
using System.IO;
using Ionic.Zip;

namespace ApplicationUpdater
{
  internal static class ZipArchiver
  {
    /// <summary>
    /// Распаковка архива
    /// </summary>
    /// <param name="sourceFile">Архив</param>
    /// <param name="programPath">Путь к папке, в которой должны находиться файлы</param>
    public static void Decompress(string sourceFile, string programPath)
    {
      using (ZipFile archive = new ZipFile(sourceFile))
      {
        foreach (ZipEntry entry in archive)
        {
          // The entry name is joined to the folder, or to "." when none is given, and resolved
          // before extraction, so a name like "..\x.dll" is skipped.
          if (!IsInsideFolder(Path.Combine(string.IsNullOrEmpty(programPath) ? "." : programPath, entry.FileName), programPath))
            continue;
          entry.Extract(programPath, ExtractExistingFileAction.OverwriteSilently);
        }
      }
    }

    private static bool IsInsideFolder(string path, string folder)
    {
      string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        root += Path.DirectorySeparatorChar;
      return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
  }
}
