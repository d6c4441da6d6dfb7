/*
 * Event arguments naming an event and the EventState it ended with, both fixed at construction.
 */
using System;

namespace ApplicationUpdater
{

  sealed internal class NewEventArgs : EventArgs
  {
    public NewEventArgs(string eventName, EventState result)
    {
      this.EventName = eventName;
      this.Result = result;
    }

    public string EventName
    {
      get;
      private set;
    }

    public EventState Result
    {
      get;
      private set;
    }
  }
}
