/*
 * Maps Rhino, Grasshopper and a few System assembly names to DLL paths in the install folders, and
 * reports a loaded assembly's processor architecture from its PE header. The inspector's Cecil
 * resolver calls ResolveAssembly and reads whatever path comes back.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;

namespace Yak.Helpers
{
  static class AssemblyHelpers
  {
    /// <summary>
    /// Cast to ImageFileMachine so it can serve as a constant case label in the switch in
    /// GetArchitecture.
    /// </summary>
    private const ImageFileMachine Arm64Machine = (ImageFileMachine)0xAA64;

    /// <summary>
    /// Any name not listed below gives (null, null), which tells the caller to fall back to its
    /// default resolution.
    /// </summary>
    public static (string, Stream) ResolveAssembly(string fullName)
    {
      try
      {
        var assemblyName = new AssemblyName(fullName);
        // The anchored patterns make each test an exact, case-sensitive match on the simple name,
        // so for example Grasshopper2 or grasshopper falls through.
        if (Regex.IsMatch(assemblyName.Name, "^Grasshopper$"))
          return (Path.Combine(Folders.GrasshopperFolder, "Grasshopper.dll"), null);
        if (Regex.IsMatch(assemblyName.Name, "^RhinoCommon$"))
          return (Path.Combine(Folders.RhinoFolder, "RhinoCommon.dll"), null);
        if (Regex.IsMatch(assemblyName.Name, "^System\\.Drawing\\.Common$"))
          return (Path.Combine(Folders.RhinoFolder, "System.Drawing.Common.dll"), null);
        if (Regex.IsMatch(assemblyName.Name, "^System\\.Drawing\\.Primitives$"))
          return (Path.Combine(Folders.RhinoFolder, "System.Drawing.Primitives.dll"), null);
        if (Regex.IsMatch(assemblyName.Name, "^System\\.Windows\\.Forms$"))
          return (Path.Combine(Folders.RhinoFolder, "System.Windows.Forms.dll"), null);
      }
      catch (FileNotFoundException)
      { }
      return (null, null);
    }

    public static InspectionArchitecture GetArchitecture(this Assembly assembly)
    {
      assembly.Modules.First().GetPEKind(out var kind, out var machine);
      // An I386 image without the 32-bit-required flag is IL that can run on any CPU, so it counts
      // as AnyCPU before the switch is reached.
      if (machine == ImageFileMachine.I386 &&
        !kind.HasFlag(PortableExecutableKinds.Required32Bit))
      {
        return InspectionArchitecture.AnyCPU;
      }
      switch (machine)
      {
        case ImageFileMachine.I386:
          return InspectionArchitecture.X86;
        case ImageFileMachine.AMD64:
          return InspectionArchitecture.X64;
        case ImageFileMachine.ARM:
          return InspectionArchitecture.Arm;
        case Arm64Machine:
          return InspectionArchitecture.Arm64;
        default:
          return InspectionArchitecture.Unknown;
      }
    }
  }
}
