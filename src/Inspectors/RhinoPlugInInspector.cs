/*
 * Builds an InspectionInfo for a Rhino plug-in file. Inspect first lets RhpFile classify the path.
 * Non-.rhp or missing files return null, and C++ binaries go to RhpFile.InspectCpp. Otherwise
 * Mono.Cecil reads the assembly's metadata without loading it, taking framework, architecture,
 * name, version, authors, id, URL and the referenced RhinoCommon and Grasshopper 2 versions from
 * attributes and references. InspectGrasshopper2 then scans every type for a Grasshopper 2 plug-in
 * class and IoId component ids, reading branding straight from the IL of property getters.
 * Warnings from GetMessages, that scan and the reserved-id check are merged into info.Messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Mono.Cecil.Cil;
using Yak.Helpers;
using Mono.Cecil;

namespace Yak.Inspectors
{
  using Version = System.Version;

  /// <summary>
  /// Inspects an assembly targeting the RhinoCommon SDK version 7.0 or later, or the C++ SDK.
  /// </summary>
  public class RhinoPlugInInspector : IInspector
  {
    public RhinoPlugInInspector(string filename)
    {
      Filename = filename;
    }

    public string Filename { get; private set; }

    /// <summary>
    /// The order of steps matters. The attribute reads set defaults, InspectGrasshopper2 may
    /// overwrite the branding fields, and AddReservedComponentIdWarnings needs the ComponentIds
    /// that scan fills.
    /// </summary>
    public InspectionInfo Inspect()
    {
      var info = new InspectionInfo();
      info.Filename = Path.GetFileName(Filename);

      // Resolve may rewrite the path to the binary inside a macOS bundle. Filename is updated so
      // GetMessages and the warnings use that binary's path.
      string resolvedPath = Filename;
      var target = RhpFile.Resolve(ref resolvedPath, info);
      Filename = resolvedPath;

      if (target == RhpFile.Target.None)
        return null;

      if (target == RhpFile.Target.Cpp)
        return RhpFile.InspectCpp(Filename, info);

      try
      {
        using (var asm = GetAssemblyDefinition(Filename))
        {
          var tfm = GetCustomAttributeValue<System.Runtime.Versioning.TargetFrameworkAttribute>(asm);
          if (!string.IsNullOrEmpty(tfm))
          {
            // The lazy first group stops at the first ",Version=v", so ".NETCoreApp,Version=v7.0"
            // gives ".NETCoreApp" and "7.0".
            var match = System.Text.RegularExpressions.Regex.Match(tfm, @"(.+?),Version=v(\d+\.\d+(\.\d+)?(\.\d+)?)");
            if (match.Success)
            {
              info.TargetFramework = match.Groups[1].Value;
              if (Version.TryParse(match.Groups[2].Value, out var fxVersion))
                info.TargetFrameworkVersion = fxVersion;
            }
          }
          info.Architecture = GetArchitecture(asm);

          info.Name = GetCustomAttributeValue<System.Reflection.AssemblyTitleAttribute>(asm);

          var v = GetCustomAttributeValue<System.Reflection.AssemblyInformationalVersionAttribute>(asm);
          // The informational version is preferred, except when it is absent or exactly "2"; in
          // those cases the assembly's own version number is used.
          if (v != null && v != "2")
            info.Version = v;
          else
            info.Version = asm.Name.Version.ToString();

          // The company name is only a default author; a PlugInDescription AuthorName below
          // replaces it.
          var authors = GetCustomAttributeValue<System.Reflection.AssemblyCompanyAttribute>(asm);
          if (!string.IsNullOrEmpty(authors))
            info.Authors = new List<string> { authors };
          info.Description = GetCustomAttributeValue<System.Reflection.AssemblyDescriptionAttribute>(asm);

          // A missing or unparsable GuidAttribute leaves Id untouched, and InspectGrasshopper2
          // later warns when Id is Guid.Empty.
          if (Guid.TryParse(GetCustomAttributeValue<System.Runtime.InteropServices.GuidAttribute>(asm), out Guid guid))
            info.Id = guid;

          foreach (var desc in asm.CustomAttributes)
          {
            // In .NET world it's Rhino.PlugIns
            if (desc.AttributeType.FullName == "Rhino.PlugIns.PlugInDescriptionAttribute")
            {
              // The first constructor argument selects the field and the second holds its text.
              // When several attributes share a type, the last one read wins.
              var type = (PlugInDescriptionType)desc.ConstructorArguments[0].Value;
              if (type == PlugInDescriptionType.WebAddress)
              {
                info.Url = (string)desc.ConstructorArguments[1].Value;
              }
              if (type == PlugInDescriptionType.AuthorName)
              {
                var authorName = (string)desc.ConstructorArguments[1].Value;
                if (!string.IsNullOrWhiteSpace(authorName))
                  info.Authors = new List<string>() { authorName };
              }
            }
          }
          // References are matched by name only, so no resolution is needed here.
          foreach (var reference in asm.MainModule.AssemblyReferences)
          {
            if (reference.Name.Equals("rhinocommon", StringComparison.OrdinalIgnoreCase))
            {
              info.RhinoCommonVersion = reference.Version;
            }
            else if (reference.Name.Equals("grasshopper2", StringComparison.OrdinalIgnoreCase) || reference.Name.Equals("grasshopperio", StringComparison.OrdinalIgnoreCase))
            {
              // Both Grasshopper 2 reference names feed one field, which keeps the highest version
              // seen.
              if (info.Grasshopper2Version == null || reference.Version > info.Grasshopper2Version)
                info.Grasshopper2Version = reference.Version;
            }
          }

          var gh2Messages = new List<InspectionMessage>();
          // Grasshopper 2 warnings are kept in their own list so they come after the generic
          // messages from GetMessages.
          InspectGrasshopper2(this, asm, info, gh2Messages);

          var messages = GetMessages(this, info, asm);
          foreach (var message in gh2Messages)
            messages.Add(message);
          AddReservedComponentIdWarnings(this, info, messages);
          info.Messages = messages;
          return info;
        }
      }
      catch (FileNotFoundException)
      {
        // in this case, the file is not a valid assembly, not an assembly at all, or
        // not a Rhino Plug-In
      }
      catch (BadImageFormatException)
      {
        // Cecil rejects images that are not .NET assemblies with this exception, so the file is
        // retried as a C++ plug-in.
        return RhpFile.InspectCpp(Filename, info);
      }
      catch (FileLoadException ex)
      {
        // Wrapped so callers see an InspectionException, with the original error as the inner
        // exception.
        throw new InspectionException("Inspection failed (assembly blocked)", ex);
      }

      return null;
    }

    /// <summary>
    /// Retrieve a <see cref="AssemblyDefinition"/> that will be able to resolve the assembly references.
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    internal static AssemblyDefinition GetAssemblyDefinition(string path)
    {
      // The resolver only matters when Cecil follows a reference, for example when DerivesFrom
      // resolves base types.
      var resolver = new CustomCecilResolver();
      var readParams = new ReaderParameters
      {
        AssemblyResolver = resolver
      };
      return AssemblyDefinition.ReadAssembly(path, readParams);
    }

    /// <summary>
    /// Retrieve a generic list of <see cref="InspectionMessage"/>s that can be used in any class that
    /// inherits from <see cref="IInspector"/>.
    /// </summary>
    /// <param name="inspector"></param>
    /// <param name="info"></param>
    /// <param name="asm"></param>
    /// <returns></returns>
    internal static IList<InspectionMessage> GetMessages(IInspector inspector, InspectionInfo info, AssemblyDefinition asm = null)
    {
      // Callers without an open assembly get one read from inspector.Filename.
      if (asm == null)
        asm = GetAssemblyDefinition(inspector.Filename);

      var messages = new List<InspectionMessage>();
      var filename = Path.GetFileName(inspector.Filename);
      // This is the parent folder's name, such as "net7.0-windows" for a build output folder,
      // which marks a Windows target.
      var folderName = Path.GetFileName(Path.GetDirectoryName(inspector.Filename));

      // Either the folder name or a TargetPlatformAttribute starting with "windows" makes the
      // target Windows. A missing attribute yields false through the null-conditional chain.
      var windowsTarget = folderName.IndexOf("-windows", StringComparison.OrdinalIgnoreCase) != -1
        || (GetCustomAttributeValue(asm, "System.Runtime.Versioning.TargetPlatformAttribute")
          ?.StartsWith("windows", StringComparison.OrdinalIgnoreCase) ?? false);

      var architecture = info.Architecture;
      if (windowsTarget)
      {
        // On Windows only AnyCPU and X64 pass; X86, Arm, Arm64 and Unknown each add a warning.
        if (architecture != InspectionArchitecture.AnyCPU && architecture != InspectionArchitecture.X64)
        {
          messages.Add(new InspectionMessage(LogLevel.Warn,
            $@"Assembly {Path.Combine(folderName, filename)} has an architecture " +
            $@"of {architecture} but should be AnyCPU (or Amd64)"));
        }
      }
      else if (architecture != InspectionArchitecture.AnyCPU)
      {
        // Elsewhere a fixed architecture warns only when the referenced Rhino SDK major version is
        // above 7. A null version compares false, so it gives no warning.
        if (info.RhinoSdkReferenceVersion?.Major > 7)
        {
          messages.Add(new InspectionMessage(LogLevel.Warn,
            $@"Assembly {Path.Combine(folderName, filename)} has an architecture " +
            $@"of {architecture} but should be AnyCPU"));
        }
      }

      return messages;
    }

    /// <summary>
    /// Detect a Grasshopper 2 plug-in (a published class deriving from
    /// Grasshopper2.Framework.Plugin) and record what Grasshopper can load from it: component
    /// ids, and branding for plug-ins that don't also derive from Rhino.PlugIns.PlugIn
    /// (for those, Grasshopper uses the Rhino plug-in members instead).
    /// </summary>
    private static void InspectGrasshopper2(IInspector inspector, AssemblyDefinition asm, InspectionInfo info,
      IList<InspectionMessage> messages)
    {
      // The first qualifying plug-in class wins, and later candidates are ignored.
      TypeDefinition gh2PlugIn = null;
      // Holds the first Grasshopper 2 class rejected for lacking a usable constructor; it is used
      // only for the warning below.
      TypeDefinition abandonedGh2PlugIn = null;
      bool isRhinoPlugIn = false;
      var componentIds = new List<Guid>();

      // GetTypes includes nested types, so IoId attributes on nested classes are collected too.
      foreach (var type in asm.MainModule.GetTypes())
      {
        if (!isRhinoPlugIn && IsRhinoPlugIn(type))
          isRhinoPlugIn = true;

        if (gh2PlugIn == null && IsGrasshopper2PlugIn(type))
        {
          // Paralleling Rhino, Grasshopper requires a public parameter-less constructor.
          if (HasPublicEmptyConstructor(type))
            gh2PlugIn = type;
          else
            abandonedGh2PlugIn = abandonedGh2PlugIn ?? type;
        }

        // Component ids are collected from any type.
        var ioId = GetIoId(type);
        // An IoId of Guid.Empty is skipped, while duplicate ids are kept.
        if (ioId != null && ioId.Value != Guid.Empty)
          componentIds.Add(ioId.Value);
      }

      // ComponentIds stays unset when no ids are found, which AddReservedComponentIdWarnings
      // treats as nothing to check.
      if (componentIds.Count > 0)
        info.ComponentIds = componentIds;

      var fileName = Path.GetFileName(inspector.Filename);

      // Without a loadable plug-in class, branding and IsGrasshopper2PlugIn keep the values from
      // the attribute reads, but component ids are still recorded.
      if (gh2PlugIn == null)
      {
        if (abandonedGh2PlugIn != null)
        {
          messages.Add(new InspectionMessage(LogLevel.Warn,
            fileName + " contains a Grasshopper 2 plug-in class (" + abandonedGh2PlugIn.FullName +
            ") with no public parameter-less constructor, so Grasshopper won't load it"));
        }
        return;
      }

      info.IsGrasshopper2PlugIn = true;

      // Id comes from the GuidAttribute read in Inspect, so that read must happen before this
      // scan.
      if (info.Id == Guid.Empty)
      {
        messages.Add(new InspectionMessage(LogLevel.Warn,
          fileName + " contains a Grasshopper 2 plug-in class (" + gh2PlugIn.FullName +
          ") but declares no id, so Grasshopper won't load it; add an [assembly: Guid] attribute to the plug-in project"));
      }

      // Plug-ins that also derive from Rhino.PlugIns.PlugIn are branded via Rhino.
      if (isRhinoPlugIn)
        return;

      // Each getter value overrides its attribute-derived field only when it is non-blank;
      // otherwise the earlier value stays.
      var name = ReadStringGetter(gh2PlugIn, "Name");
      if (!string.IsNullOrWhiteSpace(name))
        info.Name = name;

      var description = ReadStringGetter(gh2PlugIn, "Info");
      if (!string.IsNullOrWhiteSpace(description))
        info.Description = description;

      // A version from the getter's IL wins. Otherwise AssemblyFileVersion is parsed, and if both
      // fail the version set in Inspect remains.
      var version = ReadVersionGetter(gh2PlugIn, "Version")
        ?? ParseVersion(GetCustomAttributeValue<System.Reflection.AssemblyFileVersionAttribute>(asm));
      if (version != null)
        info.Version = version.ToString();

      var website = ReadStringGetter(gh2PlugIn, "Website");
      if (!string.IsNullOrWhiteSpace(website))
        info.Url = website;

      var author = ReadStringGetter(gh2PlugIn, "Author");
      if (!string.IsNullOrWhiteSpace(author))
        info.Authors = new List<string> { author };
    }

    /// <summary>
    /// Read the string returned directly by a property's getter.
    /// </summary>
    private static string ReadStringGetter(TypeDefinition type, string propertyName)
    {
      // Only a literal is found: the first ldstr in the getter body. For example, "ldstr "Foo";
      // ret" gives "Foo". A getter that computes its value returns null, or whatever literal
      // appears first.
      var getter = GetGetter(type, propertyName);
      if (getter == null)
        return null;

      foreach (var instr in getter.Body.Instructions)
      {
        if (instr.OpCode.Code == Code.Ldstr)
          return instr.Operand as string;
      }
      return null;
    }

    /// <summary>
    /// Read a System.Version returned by a property's getter, either from a string passed to
    /// 'Version.Parse' or the Version constructor, or from integer constants passed to the
    /// Version constructor.
    /// </summary>
    private static Version ReadVersionGetter(TypeDefinition type, string propertyName)
    {
      var getter = GetGetter(type, propertyName);
      if (getter == null)
        return null;

      var constants = new List<int>();
      string lastString = null;

      // Scans the body in order, keeping the most recent string and every integer constant until
      // the first call that makes a System.Version.
      foreach (var instr in getter.Body.Instructions)
      {
        if (instr.OpCode.Code == Code.Ldstr)
        {
          lastString = instr.Operand as string;
        }
        else if (TryReadInt32(instr, out int value))
        {
          // Constants accumulate from the start of the body, so any earlier integer in the getter
          // also counts towards the total.
          constants.Add(value);
        }
        else if ((instr.OpCode.Code == Code.Newobj || instr.OpCode.Code == Code.Call)
          && instr.Operand is MethodReference callee
          && callee.DeclaringType.FullName == "System.Version"
          && (callee.Name == ".ctor" || callee.Name == "Parse"))
        {
          // A pending string takes precedence over constants. An unparsable string gives null
          // rather than falling back to the integers.
          if (lastString != null)
            return Version.TryParse(lastString, out Version parsed) ? parsed : null;

          // For "new Version(1, 2, 3)" the IL pushes 1, 2 and 3, then newobj, so constants is [1,
          // 2, 3] and the result is 1.2.3. One constant, or more than four, gives null.
          switch (constants.Count)
          {
            case 2: return new Version(constants[0], constants[1]);
            case 3: return new Version(constants[0], constants[1], constants[2]);
            case 4: return new Version(constants[0], constants[1], constants[2], constants[3]);
            default: return null;
          }
        }
      }
      return null;
    }

    private static MethodDefinition GetGetter(TypeDefinition type, string propertyName)
    {
      // Takes the first property with that name. An abstract getter has no body and yields null.
      var getter = type.Properties.FirstOrDefault(p => p.Name == propertyName)?.GetMethod;
      return getter != null && getter.HasBody ? getter : null;
    }

    private static bool TryReadInt32(Instruction instr, out int value)
    {
      // Covers the short forms that carry the value in the opcode, plus the two forms with an
      // operand. Anything else, such as ldc.i8, reports false.
      switch (instr.OpCode.Code)
      {
        case Code.Ldc_I4_M1: value = -1; return true;
        case Code.Ldc_I4_0: value = 0; return true;
        case Code.Ldc_I4_1: value = 1; return true;
        case Code.Ldc_I4_2: value = 2; return true;
        case Code.Ldc_I4_3: value = 3; return true;
        case Code.Ldc_I4_4: value = 4; return true;
        case Code.Ldc_I4_5: value = 5; return true;
        case Code.Ldc_I4_6: value = 6; return true;
        case Code.Ldc_I4_7: value = 7; return true;
        case Code.Ldc_I4_8: value = 8; return true;
        // Cecil stores the short form's operand as sbyte, so it must be cast from sbyte.
        case Code.Ldc_I4_S: value = (sbyte)instr.Operand; return true;
        case Code.Ldc_I4: value = (int)instr.Operand; return true;
        default: value = 0; return false;
      }
    }

    private static Version ParseVersion(string value)
    {
      return Version.TryParse(value, out Version version) ? version : null;
    }

    /// <summary>
    /// Exact, case-sensitive full names, which DerivesFrom tests against each base type in turn.
    /// </summary>
    private static readonly HashSet<string> RhinoPlugInBaseTypes = new HashSet<string>(StringComparer.Ordinal)
    {
      "Rhino.PlugIns.PlugIn",
      "Rhino.PlugIns.FileImportPlugIn",
      "Rhino.PlugIns.FileExportPlugIn",
      "Rhino.PlugIns.DigitizerPlugIn",
      "Rhino.PlugIns.RenderPlugIn",
    };

    private static bool IsRhinoPlugIn(TypeDefinition type)
    {
      return DerivesFrom(type, baseName => RhinoPlugInBaseTypes.Contains(baseName));
    }

    private const string Gh2PlugInBaseType = "Grasshopper2.Framework.Plugin";
    private const string Gh2IoIdAttribute = "GrasshopperIO.IoIdAttribute";

    /// <summary>
    /// Component ids starting with this prefix are reserved for the components that ship
    /// with Grasshopper 2 itself; a plug-in's own ids should be a different shape.
    /// </summary>
    private const string ReservedComponentIdPrefix = "00000000-";

    private static bool IsGrasshopper2PlugIn(TypeDefinition type)
    {
      // Only public, concrete classes qualify. Cecil reports IsPublic as false for nested types,
      // so nested plug-in classes are skipped.
      if (!type.IsPublic || type.IsAbstract || type.IsInterface)
        return false;

      // Walk the entire base type chain rather than asking Resolve(): the sandboxed
      // assembly resolver can throw on framework types it can't resolve.
      var baseType = type.BaseType;
      // Base types defined in this module are followed. The first base defined elsewhere is the
      // only one compared, and it must be exactly Grasshopper2.Framework.Plugin. At most 20 steps
      // are taken.
      for (int i = 0; baseType != null && i < 20; i++)
      {
        if (baseType is TypeDefinition defined)
          baseType = defined.BaseType;
        else
          return baseType.FullName == Gh2PlugInBaseType;
      }
      return false;
    }

    private static bool HasPublicEmptyConstructor(TypeDefinition type)
    {
      // Requires a public instance constructor with no parameters. A static constructor, or one
      // with optional parameters, does not count.
      return type.Methods.Any(m => m.IsConstructor && !m.IsStatic
        && m.IsPublic && !m.HasGenericParameters && m.Parameters.Count == 0);
    }

    private static bool DerivesFrom(TypeDefinition type, Func<string, bool> match)
    {
      // Abstract classes and interfaces never count.
      if (type.IsAbstract || type.IsInterface)
        return false;

      // Walk the base type chain by full name; resolving a base type can throw on
      // framework types the resolver can't find, which ends the walk.
      var baseType = type.BaseType;
      for (int i = 0; baseType != null && i < 20; i++)
      {
        // Each base is tested before resolving further, so a direct external base needs no
        // resolution.
        if (match(baseType.FullName))
          return true;

        if (baseType.FullName == "System.Object")
          break;

        // A null from Resolve ends the loop at the next check, and any resolver exception ends the
        // walk with false.
        try { baseType = baseType.Resolve()?.BaseType; }
        catch { break; }
      }
      return false;
    }

    private static Guid? GetIoId(TypeDefinition type)
    {
      foreach (var attribute in type.CustomAttributes)
      {
        // Only the first IoId attribute on a type is examined; the break stops the search even
        // when its value is not a parsable Guid string.
        if (attribute.AttributeType.FullName != Gh2IoIdAttribute)
          continue;
        if (attribute.ConstructorArguments.Count > 0
          && attribute.ConstructorArguments[0].Value is string value
          && Guid.TryParse(value, out Guid id))
        {
          return id;
        }
        break;
      }
      return null;
    }

    private static void AddReservedComponentIdWarnings(IInspector inspector, InspectionInfo info,
      IList<InspectionMessage> messages)
    {
      if (info.ComponentIds == null)
        return;

      // Guid.ToString() gives the lowercase hyphenated form, so an id such as
      // 00000000-0000-0000-0000-000000000123 starts with the prefix.
      var reserved = info.ComponentIds
        .Where(id => id.ToString().StartsWith(ReservedComponentIdPrefix, StringComparison.Ordinal))
        .ToList();
      if (reserved.Count == 0)
        return;

      // At most five ids are listed. With 7 reserved ids, the text ends with ", ... (+2 more)".
      var sample = string.Join(", ", reserved.Take(5));
      if (reserved.Count > 5)
        sample += string.Format(", ... (+{0} more)", reserved.Count - 5);

      var fileName = Path.GetFileName(inspector.Filename);
      messages.Add(new InspectionMessage(LogLevel.Warn,
        string.Format("{0} contains {1} component IoId(s) using the '{2}' prefix, ",
          fileName, reserved.Count, ReservedComponentIdPrefix) +
        "which is reserved for built-in Grasshopper 2 components: " + sample));
    }

    /// <summary>
    /// Retrieve the architecture of the current process.
    /// This can be different from the architecture of the assembly.
    /// </summary>
    /// <returns></returns>
    internal static InspectionArchitecture GetRunningArchitecture()
    {
      // Any process architecture not listed here, X64 included, maps to X64.
      switch (RuntimeInformation.ProcessArchitecture)
      {
        case Architecture.X86:
          return InspectionArchitecture.X86;
        case Architecture.Arm:
          return InspectionArchitecture.Arm;
        case Architecture.Arm64:
          return InspectionArchitecture.Arm64;
        default:
          return InspectionArchitecture.X64;
      }
    }

    /// <summary>
    /// Retrieve the architecture of the assembly.
    /// </summary>
    /// <param name="asm"></param>
    /// <returns></returns>
    internal static InspectionArchitecture GetArchitecture(AssemblyDefinition asm)
    {
      var module = asm.MainModule;
      // Same rule as AssemblyHelpers.GetArchitecture, but read from Cecil's module header instead
      // of a loaded assembly.
      if (module.Architecture == TargetArchitecture.I386 &&
        !module.Attributes.HasFlag(ModuleAttributes.Required32Bit))
      {
        return InspectionArchitecture.AnyCPU;
      }
      var arch = asm.MainModule.Architecture;
      InspectionArchitecture result;
      switch (arch)
      {
        case TargetArchitecture.I386:
          result = InspectionArchitecture.X86;
          break;
        case TargetArchitecture.AMD64:
          result = InspectionArchitecture.X64;
          break;
        case TargetArchitecture.ARM:
          result = InspectionArchitecture.Arm;
          break;
        case TargetArchitecture.ARM64:
          result = InspectionArchitecture.Arm64;
          break;
        default:
          result = (InspectionArchitecture)asm.MainModule.Architecture;
          break;
      }
      return result;
    }

    /// <summary>
    /// Retrieve the value of a custom attribute, by its full name.
    /// </summary>
    /// <param name="asm"></param>
    /// <param name="attributeFullName"></param>
    /// <returns></returns>
    internal static string GetCustomAttributeValue(AssemblyDefinition asm, string attributeFullName)
    {
      // Matches by full name so the attribute type never has to be resolved. Only the first
      // matching attribute and its first constructor argument are read.
      var attribute = asm.CustomAttributes.FirstOrDefault(
        a => a.AttributeType.FullName == attributeFullName);
      if (attribute != null && attribute.ConstructorArguments.Count > 0)
        return attribute.ConstructorArguments[0].Value?.ToString();
      return null;
    }

    private static string GetCustomAttributeValue<T>(AssemblyDefinition asm) where T : Attribute
    {
      // typeof(T).FullName supplies the name, for example
      // System.Reflection.AssemblyTitleAttribute.
      return GetCustomAttributeValue(asm, typeof(T).FullName);
    }

    /// <summary>
    /// Resolves references to Rhino and Grasshopper assemblies from their install folders
    /// before falling back to the default resolution.
    /// </summary>
    private class CustomCecilResolver : DefaultAssemblyResolver
    {
      /// <summary>
      /// Rhino and Grasshopper names are sent to their install folders, and each file is read fully
      /// into memory so no handle on it stays open. Every other name uses DefaultAssemblyResolver.
      /// </summary>
      public override AssemblyDefinition Resolve(AssemblyNameReference name)
      {
        var (path, stream) = AssemblyHelpers.ResolveAssembly(name.FullName);
        if (stream != null)
          return AssemblyDefinition.ReadAssembly(stream);
        if (path != null)
          return AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)));
        return base.Resolve(name);
      }
    }
  }
}
