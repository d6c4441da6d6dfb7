/*
 * Builds the two manifests from XML. The client manifest comes from a file whose Programs root
 * supplies server and path settings, with one Program child per installed program. The server
 * manifest is parsed from text whose Update root lists program versions and the gzip and zip
 * update files with their hashes. I/O and XML errors are rewrapped as UpdateException, so callers
 * see one failure type.
 */
using System;
using System.IO;
using System.Xml;

namespace ApplicationUpdater
{
  internal static class Parser
  {
    public static ClientManifest ParseClientManifest(string filename)
    {
      try
      {
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.Load(filename);

        ClientManifest manifest = new ClientManifest();
        foreach (XmlNode node in doc.ChildNodes)
        {
          if (node.Name == "Programs")
          {
            // Paths go through CorrectPath against the manifest's own folder, while the server
            // address and manifest file name are kept as written.
            manifest.LaunchProgramPath = CorrectPath(node.Attributes["LaunchProgram"].Value, filename);
            manifest.ServerManifestFileName = node.Attributes["ManifestFile"].Value;
            manifest.ServerAddress = node.Attributes["Server"].Value;
            manifest.ProgramFolder = CorrectPath(node.Attributes["ProgramFolder"].Value, filename);


            var attr = node.Attributes["AdditionalData"];
            if (attr != null)
            {
              manifest.AdditionalData = attr.Value;
            }

            foreach (XmlNode subNode in node.ChildNodes)
            {
              if (subNode.Name == "Program")
              {
                ClientManifestProgram program = new ClientManifestProgram();
                program.Name = subNode.Attributes["Name"].Value;
                program.AssemblyPath = CorrectPath(subNode.Attributes["AssemblyPath"].Value, filename);
                manifest.Programs.Add(program);
              }
              else if (subNode.NodeType != XmlNodeType.Comment)
                throw new UpdateException(Resources.Resources.SettingsReadFailed, null);
            }
          }
        }
        return manifest;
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

    public static ServerManifest ParseServerManifest(string manifestText)
    {
      try
      {
        ServerManifest manifest = new ServerManifest();
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.LoadXml(manifestText);

        foreach (XmlNode node in doc.ChildNodes)
        {
          if (node.Name == "Update")
          {
            // The gzip file name is optional; without the attribute GZipUpdateFile stays null.
            if (node.Attributes["UpdateFile"] != null)
              manifest.GZipUpdateFile = node.Attributes["UpdateFile"].Value;
            foreach (XmlNode subNode in node.ChildNodes)
            {
              switch (subNode.Name)
              {
                case "Version":
                  ServerManifestProgram program = new ServerManifestProgram();
                  program.Name = subNode.Attributes["Name"].Value;
                  try
                  {
                    // A malformed version such as "1.x" is reported as a bad manifest rather than
                    // a raw FormatException.
                    program.Version = Helper.ParseVersion(subNode.Attributes["Version"].Value);
                    manifest.Programs.Add(program);
                  }
                  catch (FormatException ex)
                  {
                    throw new UpdateException(Resources.Resources.BadManifestFormat, ex);
                  }
                  break;

                case "MD5Hash":
                  // Hashes are upper-cased on read; a repeated element overwrites the earlier
                  // value, and unknown child elements are ignored.
                  manifest.GZipHash = subNode.InnerText.ToUpperInvariant();
                  break;

                case "ZipFile":
                  manifest.ZipUpdateFile = subNode.InnerText;
                  break;

                case "ZipMD5Hash":
                  manifest.ZipHash = subNode.InnerText.ToUpperInvariant();
                  break;
              }
            }
          }
        }
        return manifest;
      }
      catch (XmlException ex)
      {
        throw new UpdateException(Resources.Resources.BadManifestFormat, ex);
      }
    }

    private static string CorrectPath(string path, string startupPath)
    {
      if (path.Contains("%APPDATA%"))
      {
        // A path containing the %APPDATA% token is expanded to the local application data folder
        // and is not combined with the manifest folder.
        return path.Replace("%APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
      }

      // Relative paths resolve against the manifest's folder, e.g. "C:\App\client.xml" with
      // "bin\app.exe" gives "C:\App\bin\app.exe"; a rooted path comes back unchanged from
      // Path.Combine.
      return Path.Combine(Path.GetDirectoryName(startupPath), path);
    }
  }
}
