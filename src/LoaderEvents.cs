namespace TALNOVIO
{
  /// <summary>
  /// Events raised by the loader.
  /// </summary>
  public partial class Loader
  {  
    // event handlers
    public event MessageEventHandler OnLogEvent
    {
      // The event wraps the private delegate, which LogMessage calls only when at least one
      // handler is attached.
      add { mMsgEventHandler += value; }
      remove { mMsgEventHandler -= value; }
    }
  }
}
