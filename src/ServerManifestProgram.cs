/*
 * A program name and its version split into numbers, e.g. [2, 1, 5].
 */
namespace ApplicationUpdater
{
  sealed internal class ServerManifestProgram
  {
    public string Name
    {
      get;
      set;
    }

    public int[] Version
    {
      get;
      set;
    }
  }
}
