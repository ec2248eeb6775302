using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Yak.Helpers;
using Yak.Inspectors;

namespace Yak
{
    class GrasshopperAssemblyInfo
    {
        Type type;
        object instance;

        const string StubType = "Grasshopper.Kernel.GH_AssemblyInfoStub";

        bool loaded;   // the assembly info type was loaded and instantiated
        bool found_info_class;   // we found a 'class : GH_AssemblyInfo'
        string name;
        string assembly_name;
        string version;
        string assembly_version;
        string author_name;
        string author_contact;
        string _description;
        Guid id;
        readonly HashSet<string> known = new HashSet<string>();

        const string GhAssemblyInfoType = "Grasshopper.Kernel.GH_AssemblyInfo";

        GrasshopperAssemblyInfo() { }

        public static GrasshopperAssemblyInfo LoadFrom(string path)
        {
            var rv = new GrasshopperAssemblyInfo();

            // Read the metadata into the info. If every property
            // could be read from it, this is all we need.
            if (rv.ReadMetadata(path))
                return rv;

            // We found the info class but couldn't read all of its
            // properties from the metadata, so we have to load and
            // run it.
            if (rv.found_info_class)
            {
                try
                {
                    if (rv.LoadGhAssemblyInfo(path) && rv.IsValid)
                    {
                        if (rv.type.FullName != StubType)
                        {
                            return rv.Loaded();
                        }
                        else
                        {
                            rv.LoadError = "its GH_AssemblyInfo class couldn't be loaded";
                        }
                    }
                    else
                    {
                        rv.LoadError = "it couldn't be loaded";
                    }
                }
                catch (Exception ex)
                {
                    rv.LoadError = ex.Message;
                }

                // If we can't run this assembly, all bets are off.
                // Wipe out the loaded type and instance.
                rv.type = null;
                rv.instance = null;

                return rv;
            }

            if (!rv.LoadGhAssemblyInfo(path))
                return null;

            if (!rv.IsValid)
                return null;

            return rv.Loaded();
        }

        GrasshopperAssemblyInfo Loaded()
        {
            this.loaded = true;
            return this;
        }

        public string LoadError { get; private set; }

        public bool IsKnown(string property)
        {
            return this.loaded || this.known.Contains(property);
        }

        bool IsValid => type != null && instance != null;

        public string Name => name ?? (name = GetProperty<string>(nameof(Name)));
        public string AssemblyName => assembly_name ?? (assembly_name = GetProperty<string>(nameof(AssemblyName)));
        public string Version => version ?? (version = GetProperty<string>(nameof(Version)));
        public string AssemblyVersion => assembly_version ?? (assembly_version = GetProperty<string>(nameof(AssemblyVersion)));
        public string AuthorName => author_name ?? (author_name = GetProperty<string>(nameof(AuthorName)));
        public string AuthorContact => author_contact ?? (author_contact = GetProperty<string>(nameof(AuthorContact)));
        public string Description => _description ?? (_description = GetProperty<string>(nameof(Description)));

        public Guid Id
        {
            get
            {
                if (id == default)
                    id = GetProperty<Guid>(nameof(Id));
                return id;
            }
        }

        public System.Version RhinoCommonVersion { get; private set; }
        public System.Version GrasshopperVersion { get; private set; }

        bool LoadGhAssemblyInfo(string path)
        {
            if (!File.Exists(path))
                return false;

            if (!Path.GetExtension(path).Equals(".gha", StringComparison.OrdinalIgnoreCase))
                return false;

            Assembly assembly;

            try
            {
                assembly = Assembly.LoadFile(path);
            }
            catch (BadImageFormatException)
            {
                // Probably a 32-bit assembly that couldn't be loaded in a 64-bit process
                return false;
            }
            catch (FileLoadException fex)
            {
                // this seems to be how it looks when a GH plugin is loaded and Windows prevented us
                // from loading it because it was downloaded from the web (or some other internet location)
                InspectionArchitecture assemblyArch = InspectionArchitecture.AnyCPU;
                try
                {
                    var assemblyDefinition = RhinoPlugInInspector.GetAssemblyDefinition(path);
                    assemblyArch = RhinoPlugInInspector.GetArchitecture(assemblyDefinition);
                }
                catch { }
                if (assemblyArch != InspectionArchitecture.AnyCPU
                    && assemblyArch != RhinoPlugInInspector.GetRunningArchitecture())
                {
                    string dirName = Path.GetFileName(Path.GetDirectoryName(path));
                    string fileName = Path.GetFileName(path);
                    throw new InspectionException($"Inspection failed. " +
                        $"Cannot load {Path.Combine(dirName, fileName)} " + // don't include the full path, just the folder and file
                        $"with architecture {assemblyArch} running in an {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture} runtime.", fex);
                }
                throw new InspectionException("Inspection failed (assembly blocked or could not load assembly)", fex);
            }

            foreach (var ayName in assembly.GetReferencedAssemblies())
            {
                if (ayName.Name.Equals("grasshopper", StringComparison.OrdinalIgnoreCase))
                    this.GrasshopperVersion = ayName.Version;
                else if (ayName.Name.Equals("rhinocommon", StringComparison.OrdinalIgnoreCase))
                    this.RhinoCommonVersion = ayName.Version;
            }
            // prefer the Rhino version if we've got it
            var referencedVersion = this.RhinoCommonVersion ?? this.GrasshopperVersion;
            Folders.PreferredRhinoMajor = referencedVersion?.Major;

            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            try
            {
                this.type = assembly.GetTypes()
                    .Where(t => t.IsClass && t.BaseType?.FullName == GhAssemblyInfoType)
                    .FirstOrDefault();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // test for the case of gh2 only plugin with overzealous version inspection
                if (ex.LoaderExceptions.FirstOrDefault(l => l.Message.Contains("'Grasshopper,")) != null)
                {
                    throw new InspectionException("Inspection failed (couldn't load Grasshopper.dll)");
                }
                this.type = ex.Types?.Where(t => t != null && t.IsClass && t.BaseType?.FullName == GhAssemblyInfoType)
                    .FirstOrDefault();
            }
            if (type != null)
            {
                // instantiate the assembly info type itself
                try
                {
                    instance = Activator.CreateInstance(type);
                }
                catch (TargetInvocationException ex)
                {
                    throw new InspectionException($"Inspection failed (couldn't instantiate the {type.Name} class)", ex);
                }
            }
            else
            {
                // didn't find a class or class name, get the default
                try
                {
                    var ghAssembly = Assembly.Load("Grasshopper");
                    type = ghAssembly.GetType(StubType);
                }
                catch (FileNotFoundException)
                {
                    return false;
                }

                if (type != null)
                {
                    instance = Activator.CreateInstance(type, new object[] { assembly });
                }
            }

            if (this.instance == null)
                return false;

            return true;
        }

        internal static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var resolved = AssemblyHelpers.ResolveAssembly(args.Name);
            if (resolved.Item1 != null)
                return Assembly.LoadFrom(resolved.Item1);
            if (resolved.Item2 != null)
            {
                using (var ms = new MemoryStream())
                {
                    resolved.Item2.CopyTo(ms);
                    return Assembly.Load(ms.ToArray());
                }
            }
            return null;
        }

        T GetProperty<T>(string name)
        {
            if (!IsValid)
                return default;
            return (T)type.GetProperty(name).GetValue(instance);
        }

        internal static GrasshopperAssemblyInfo ReadMetadataOnly(string path, out bool complete)
        {
            var rv = new GrasshopperAssemblyInfo();
            complete = rv.ReadMetadata(path);
            return rv;
        }

        bool ReadMetadata(string path)
        {
            if (!File.Exists(path) || !Path.GetExtension(path).Equals(".gha", StringComparison.OrdinalIgnoreCase))
                return false;

            AssemblyDefinition def;
            try
            {
                def = RhinoPlugInInspector.GetAssemblyDefinition(path);
            }
            catch
            {
                return false;
            }

            using (def)
            {
                // mirroring logic in LoadGhAssemblyInfo
                foreach (var ayName in def.MainModule.AssemblyReferences)
                {
                    if (ayName.Name.Equals("grasshopper", StringComparison.OrdinalIgnoreCase))
                        this.GrasshopperVersion = ayName.Version;
                    else if (ayName.Name.Equals("rhinocommon", StringComparison.OrdinalIgnoreCase))
                        this.RhinoCommonVersion = ayName.Version;
                }
                var type = def.MainModule.GetTypes()
                    .Where(t => t.IsClass && t.BaseType?.FullName == GhAssemblyInfoType)
                    .FirstOrDefault();
                if (type == null)
                    return false;

                found_info_class = true;
                return Known(nameof(Name), TryReadString(type, nameof(Name), ref name))
                    & Known(nameof(Version), TryReadString(type, nameof(Version), ref version))
                    & Known(nameof(AuthorName), TryReadString(type, nameof(AuthorName), ref author_name))
                    & Known(nameof(AuthorContact), TryReadString(type, nameof(AuthorContact), ref author_contact))
                    & Known(nameof(Description), TryReadString(type, nameof(Description), ref _description))
                    & Known(nameof(Id), TryReadGuid(type, nameof(Id), name, ref id));
            }
        }

        bool Known(string property, bool read)
        {
            // because of boolean short circuiting we can't just use And.
            if (read)
                known.Add(property);
            return read;
        }

        static readonly Dictionary<string, string> DefaultsTo = new Dictionary<string, string>
        {
            { nameof(Name), nameof(AssemblyName) },
            { nameof(Version), nameof(AssemblyVersion) },
            { nameof(Description), "AssemblyDescription" }
        };

        // quietly return false for anything unexpected.
        static bool TryReadString(TypeDefinition type, string propertyName, ref string value)
        {
            if (!IsOverridden(type, propertyName))
            {
                if (DefaultsTo.TryGetValue(propertyName, out var back))
                    return TryReadString(type, back, ref value);
                value = string.Empty;
                return true;
            }

            var instrs = GetValueInstructions(type, propertyName);
            if (instrs == null || instrs.Count != 1)
                return false;

            var instr = instrs[0];

            switch (instr.OpCode.Code)
            {
                case Code.Ldstr:
                    value = (string)instr.Operand;
                    return true;

                // null or string.Empty
                case Code.Ldnull:
                    value = null;
                    return true;
                case Code.Ldsfld when IsMember(instr, "System.String", "Empty"):
                    value = string.Empty;
                    return true;
            }

            return false;
        }

        static bool TryReadGuid(TypeDefinition type, string propertyName, string name, ref Guid value)
        {
            if (!IsOverridden(type, propertyName))
            {
                if (name == null)
                    return false;
                value = StringToGuid(name);
                return true;
            }

            var instrs = GetValueInstructions(type, propertyName);
            if (instrs == null || instrs.Count != 2)
                return false;

            if (instrs[0].OpCode.Code != Code.Ldstr)
                return false;

            bool valid =
                (instrs[1].OpCode.Code == Code.Newobj && IsMember(instrs[1], "System.Guid", ".ctor")) ||
                (instrs[1].OpCode.Code == Code.Call && IsMember(instrs[1], "System.Guid", "Parse"));

            if (!valid)
                return false;

            if (!Guid.TryParse((string)instrs[0].Operand, out var guid))
                return false;

            value = guid;
            return true;
        }

        internal static Guid StringToGuid(string text)
        {
            if (text.Length == 0)
                return Guid.Empty;

            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(text));
                Array.Resize(ref hash, 16);
                return new Guid(hash);
            }
        }

        static bool IsOverridden(TypeDefinition type, string propertyName)
        {
            return type.Properties.Any(p => p.Name == propertyName && p.GetMethod != null);
        }

        // return the subset of instructions corresponding to the value of the property,
        // skipping nops, branches, returns and the shuffling of values through locals.
        static List<Instruction> GetValueInstructions(TypeDefinition type, string propertyName)
        {
            var property = type.Properties.FirstOrDefault(p => p.Name == propertyName);
            var getter = property?.GetMethod;
            if (getter == null || !getter.HasBody || getter.Body.HasExceptionHandlers)
                return null;

            var filtered = new List<Instruction>();
            foreach (var instr in getter.Body.Instructions)
            {
                switch (instr.OpCode.Code)
                {
                    case Code.Nop:
                    case Code.Ret:
                    case Code.Br:
                    case Code.Br_S:
                    case Code.Ldloc_0:
                    case Code.Ldloc_1:
                    case Code.Ldloc_2:
                    case Code.Ldloc_3:
                    case Code.Stloc_0:
                    case Code.Stloc_1:
                    case Code.Stloc_2:
                    case Code.Stloc_3:
                    case Code.Ldloc_S:
                    case Code.Stloc_S:
                    case Code.Ldloc:
                    case Code.Stloc:
                        continue;
                    default:
                        filtered.Add(instr);
                        break;
                }
            }

            return filtered;
        }

        // True if the instruction references a member with a matching declaring type and name.
        static bool IsMember(Instruction instr, string declaringType, string name)
        {
            return instr.Operand is MemberReference m &&
                m.DeclaringType?.FullName == declaringType &&
                m.Name == name;
        }
    }
}
