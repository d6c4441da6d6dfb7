/*
 * Unpacks a gzip stream holding a simple file bundle into a folder. Decompress reads repeated
 * records of a 4-byte name length, the UTF-8 name, a 4-byte content length and the content.
 * ReadFull keeps short reads from splitting fields, and each file is written only if its path
 * stays inside the target folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ApplicationUpdater
{
  internal static class GZipArchiver
  {
    /// <summary>
    /// Распаковка архива
    /// </summary>
    /// <param name="sourceFile">Архив</param>
    /// <param name="programPath">Путь к папке, в которой должны находиться файлы</param>
    public static void DecompressFiles(string sourceFile, string programPath)
    {
      using (FileStream sourceStream = new FileStream(sourceFile, FileMode.Open))
      {
        using (GZipStream decompressionStream = new GZipStream(sourceStream, CompressionMode.Decompress))
        {
          Decompress(decompressionStream, programPath);
        }
      }
    }

    private static void Decompress(Stream stream, string absFolder)
    {
      byte[] buffer = new byte[4];
      while (true)
      {
        // A short read at any field means the data ended or a record is truncated; unpacking stops
        // and earlier files stay written.
        if (ReadFull(stream, buffer, 4) < 4)
          break;

        int len = BitConverter.ToInt32(buffer, 0);
        byte[] nameBuffer = new byte[len];

        if (ReadFull(stream, nameBuffer, len) < len)
          break;

        // No separator is inserted, so folder "C:\App\" and name "bin\a.dll" give
        // "C:\App\bin\a.dll".
        string outFile = absFolder + Encoding.UTF8.GetString(nameBuffer);

        if (ReadFull(stream, buffer, 4) < 4)
          break;

        len = BitConverter.ToInt32(buffer, 0);
        byte[] fileBuffer = new byte[len];

        if (ReadFull(stream, fileBuffer, len) < len)
          break;

        // Checked only after the content is read, so a skipped record still leaves the stream at
        // the next record.
        if (!IsInsideFolder(outFile, absFolder))
          continue;

        var directory = Directory.GetParent(outFile);
        if (!Directory.Exists(directory.FullName))
          Directory.CreateDirectory(directory.FullName);

        using (BinaryWriter writer = new BinaryWriter(new FileStream(outFile, FileMode.Create)))
        {
          writer.Write(fileBuffer);
        }
      }
    }

    private static int ReadFull(Stream stream, byte[] buffer, int count)
    {
      int total = 0;
      int read;
      while (total < count && (read = stream.Read(buffer, total, count - total)) > 0)
        total += read;
      return total;
    }

    private static bool IsInsideFolder(string path, string folder)
    {
      string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
      // The trailing separator stops "C:\App" from matching a sibling such as "C:\AppData\x".
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        root += Path.DirectorySeparatorChar;
      return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
  }
}
