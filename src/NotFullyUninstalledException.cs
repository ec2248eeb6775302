using System;

namespace Yak
{
  /// <summary>
  /// An exception thrown when a package is partially uninstalled
  /// </summary>
  [Serializable]
  public class NotFullyUninstalledException : Exception
  {
    /// <summary>
    /// The name of the package that was partially uninstalled
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Creates a new instance of the <see cref="NotFullyUninstalledException"/> class
    /// </summary>
    /// <param name="name">The name of the package that was not uninstalled</param>
    public NotFullyUninstalledException(string name) : base(string.Format("Partially uninstalled {0}. Close Rhino and try again.", name))
    {
      // Name is kept apart from the formatted message so callers can read the package without
      // parsing text; a null name gives an empty slot in the message.
      Name = name;
    }
  }
}
