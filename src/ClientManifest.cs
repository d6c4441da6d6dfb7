/*
 * Holds the settings parsed from the client XML manifest: where updates come from, which program
 * to launch, where programs live, and the installed programs to check.
 */
using System.Collections.Generic;

namespace ApplicationUpdater
{
  sealed internal class ClientManifest
  {
    public ClientManifest()
    {
      this.Programs = new List<ClientManifestProgram>();
    }

    public string ServerAddress
    {
      get;
      set;
    }

    public string LaunchProgramPath
    {
      get;
      set;
    }

    public string ServerManifestFileName
    {
      get;
      set;
    }

    public string ProgramFolder
    {
      get;
      set;
    }

    public string AdditionalData
    {
      get;
      set;
    }

    /// <summary>
    /// Starts empty; callers add to it rather than replace it.
    /// </summary>
    public List<ClientManifestProgram> Programs
    {
      get;
      private set;
    }
  }
}
