/*
 * Names one installed program and the resolved path of its assembly.
 */
namespace ApplicationUpdater
{
  sealed internal class ClientManifestProgram
  {
    public string Name
    {
      get;
      set;
    }

    public string AssemblyPath
    {
      get;
      set;
    }
  }
}
