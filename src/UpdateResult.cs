/*
 * Outcome of an update run: nothing newer, program updated, or failed.
 */
namespace ApplicationUpdater
{
  internal enum UpdateResult
  {
    Success,
    Updated,
    Failed
  }
}
