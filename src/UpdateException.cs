/*
 * Signals an update failure whose message is shown to the user, optionally wrapping the exception
 * that caused it.
 */
using System;

namespace ApplicationUpdater
{
  internal class UpdateException : Exception
  {
    public UpdateException(string message)
      : base(message)
    {
    }

    public UpdateException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
