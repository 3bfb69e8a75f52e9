/*
 * Forwards debug objects to subscribers of Write, but only while DebugMode is on; otherwise
 * WriteLine does nothing.
 */
namespace DalriNo
{
  public static class NDebug
  {
    public delegate void DebugWriteLineHandler(object obj);

    public static bool DebugMode { get; set; }
    public static event DebugWriteLineHandler Write;

    internal static void WriteLine(object obj)
    {
      if (!DebugMode)
      {
        return;
      }
      if (Write != null)
      {
        Write(obj);
      }
    }
  }
}
