/*
 * Severity levels for log callbacks, ordered from Trace up to Error.
 */
namespace Yak
{
  public enum LogLevel
  {
    Trace, Debug, Info, Warn, Error
  }
}
