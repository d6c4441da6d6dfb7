/*
 * Holds what the server manifest announces: the gzip and zip update files with their upper-cased
 * hashes, and each program's version.
 */
using System.Collections.Generic;

namespace ApplicationUpdater
{
  sealed internal class ServerManifest
  {
    public ServerManifest()
    {
      this.Programs = new List<ServerManifestProgram>();
    }

    public string GZipUpdateFile
    {
      get;
      set;
    }

    public string GZipHash
    {
      get;
      set;
    }

    public string ZipUpdateFile
    {
      get;
      set;
    }

    public string ZipHash
    {
      get;
      set;
    }

    public List<ServerManifestProgram> Programs
    {
      get;
      private set;
    }

    /// <summary>
    /// Linear, case-sensitive name match; the first match wins if a name repeats, and null means no
    /// such program is listed.
    /// </summary>
    public ServerManifestProgram FindProgram(string name)
    {
      foreach (var program in this.Programs)
      {
        if (program.Name == name)
        {
          return program;
        }
      }

      return null;
    }
  }
}
