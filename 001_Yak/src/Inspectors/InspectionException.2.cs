using System;

namespace Yak.Inspectors
{
  /// <summary>
  /// The exception that is thrown when an assembly is a valid Rhino Plug-In, but is not loadable
  /// because the right assemblies are blocked by security solution.
  /// </summary>
  [Serializable]
  public class InspectionException : Exception
  {
    /// <summary>
    /// Initialize a new instance of the <see cref="InspectionException"/> class
    /// with an associated message.
    /// </summary>
    /// <param name="message"></param>
    public InspectionException(string message)
      : base(message)
    { }

    /// <summary>
    /// Initialize a new instance of the <see cref="InspectionException"/> class with
    /// an associated message and an inner exception.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="innerException"></param>
    public InspectionException(string message, Exception innerException)
      : base(message, innerException)
    { }
  }
}
