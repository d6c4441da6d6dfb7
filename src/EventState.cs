/*
 * Names the states an update event reports: unknown, succeeded, failed, or still working.
 */
namespace ApplicationUpdater
{
  internal enum EventState
  {
    Unknown,
    OK,
    Failed,
    Working
  }
}
