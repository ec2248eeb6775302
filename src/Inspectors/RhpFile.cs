using System;
using System.IO;
using Yak.Helpers;

namespace Yak.Inspectors
{
  static class RhpFile
  {
    public enum Target
    {
      None,
      Assembly,
      Cpp,
    }

    /// <summary>
    /// Determine what kind of thing a *.rhp path refers to. On macOS, Rhino stores
    /// plug-ins as bundles rather than flat files, so
    /// this also unwraps such bundles, recording that fact in info. Filename is updated
    /// to point at the actual binary. For an assembly, callers should proceed as with any
    /// .dll; for C++, see InspectCpp.
    /// </summary>
    public static Target Resolve(ref string filename, InspectionInfo info)
    {
      if (!Path.GetExtension(filename).Equals(".rhp", StringComparison.OrdinalIgnoreCase))
        return Target.None;

      if (!File.Exists(filename))
      {
        if (!MacBundle.TryGetExecutable(filename, out var executable))
          return Target.None;
        filename = executable;
        info.IsMacRhpBundle = true;
      }

      if (!MachOImage.IsMachO(filename))
        return Target.Assembly;

      return Target.Cpp;
    }

    /// <summary>
    /// Finish inspecting a C++ plug-in (found by Resolve). Returns null when the file
    /// didn't parse the way a Rhino C++ plug-in's properties section should.
    /// </summary>
    public static InspectionInfo InspectCpp(string filename, InspectionInfo info)
    {
      var cppInfo = CppHelpers.TryGetCppProperties(filename);
      if (cppInfo == null)
        return null;
      cppInfo.Filename = info.Filename;
      cppInfo.IsMacRhpBundle = info.IsMacRhpBundle;
      return cppInfo;
    }
  }
}
