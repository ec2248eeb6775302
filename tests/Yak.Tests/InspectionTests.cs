/*
 * Builds plug-in files, managed assemblies written with Mono.Cecil and hand-assembled Mach-O
 * dylibs, then checks what the inspectors read from them. WriteAssembly makes a dll whose single
 * type derives from a type in a referenced host assembly, and its callback uses Attribute and
 * Getter to add assembly attributes or constant property getters before the file is saved. MachO
 * lays out a 64-bit dylib whose exported functions return numbers or addresses of embedded
 * strings, and PlugInExports supplies the exports a Mac plug-in is expected to carry. Each test
 * writes into a fresh folder from PackageFiles.NewFolder, inspects it through Content or
 * RhinoPlugInInspector, and asserts on the resulting info, distribution tag or messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;
using Yak.Helpers;
using Yak.Inspectors;

namespace Yak.Tests
{
    using MethodAttributes = Mono.Cecil.MethodAttributes;
    using TypeAttributes = Mono.Cecil.TypeAttributes;
    using Version = System.Version;

    public class InspectionTests
    {
        /// <summary>
        /// Mach-O CPU type values; MachO writes the given one into the header and also uses it to
        /// choose the machine code, giving x86-64 code only for X86_64 and arm64 code for any other
        /// value.
        /// </summary>
        const int X86_64 = 0x01000007, Arm64 = 0x0100000c;
        // ON_VersionNumber packing: ((major * 128 + minor) * 65536 + (year - 2000) * 367 + day of year) * 4, high bit set.
        const uint Sdk8_0 = 0x80000000u | ((8u * 128 * 65536 + 24 * 367 + 61) * 4);
        /// <summary>
        /// Traced through the packing, Sdk8_0 is (8*128*65536 + 8808 + 61) * 4 = 268470932 with the
        /// high bit set, and Sdk8_1 adds 65536*4 for minor 1; the Mac tests expect these to read
        /// back as versions 8.0 and 8.1.
        /// </summary>
        const uint Sdk8_1 = 0x80000000u | (((8u * 128 + 1) * 65536 + 24 * 367 + 61) * 4);

        /// <summary>Writes a managed assembly that references `host` and holds one public type deriving from `baseType` there.</summary>
        static string WriteAssembly(string path, string host, Version hostVersion, string baseType,
            Action<ModuleDefinition, TypeDefinition> build)
        {
            // The file name without extension serves as assembly name, module name and namespace
            // of the one type, so Garden.rhp yields the type Garden.Info.
            var name = Path.GetFileNameWithoutExtension(path);
            using (var asm = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0, 0, 0)), name, ModuleKind.Dll))
            {
                var module = asm.MainModule;
                // The explicit host reference gives the inspectors a host version to read, such as
                // the RhinoCommon 8.0.23304.9001 that the first test expects back as
                // RhinoSdkReferenceVersion.
                var reference = new AssemblyNameReference(host, hostVersion);
                module.AssemblyReferences.Add(reference);
                // The base type name splits at its last dot, so Rhino.PlugIns.PlugIn becomes
                // namespace Rhino.PlugIns and name PlugIn; baseType must contain a dot for the
                // Substring calls to work.
                var dot = baseType.LastIndexOf('.');
                // Scoping the base TypeReference to the host reference records the base type as
                // living in the host assembly rather than in this module.
                var type = new TypeDefinition(name, "Info", TypeAttributes.Public | TypeAttributes.Class,
                    new TypeReference(baseType.Substring(0, dot), baseType.Substring(dot + 1), module, reference));
                module.Types.Add(type);
                // The callback runs before Write, so every attribute and member it adds is part of
                // the saved file.
                build(module, type);
                asm.Write(path);
            }
            // Returning the path lets a test pass the written file straight to the inspector.
            return path;
        }

        /// <summary>
        /// Adds an assembly-level attribute of type T, built through T's constructor taking one
        /// string, with value as that argument.
        /// </summary>
        static void Attribute<T>(ModuleDefinition module, string value)
        {
            var attribute = new CustomAttribute(module.ImportReference(typeof(T).GetConstructor(new[] { typeof(string) })));
            attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, value));
            module.Assembly.CustomAttributes.Add(attribute);
        }

        /// <summary>
        /// Adds a read-only property whose getter returns a constant: the string value, or with
        /// guid set a Guid constructed from that string at run time.
        /// </summary>
        static void Getter(ModuleDefinition module, TypeDefinition type, string name, string value, bool guid = false)
        {
            var returnType = guid ? module.ImportReference(typeof(Guid)) : module.TypeSystem.String;
            // The getter is public, virtual and hide-by-sig without NewSlot, the shape of a getter
            // that overrides a matching virtual property of the base type.
            var get = new MethodDefinition("get_" + name, MethodAttributes.Public | MethodAttributes.Virtual
                | MethodAttributes.HideBySig | MethodAttributes.SpecialName, returnType);
            var il = get.Body.GetILProcessor();
            // The body is just ldstr then ret, or ldstr, newobj Guid(string), ret; the
            // computed-version test inserts a call into this sequence to break that constant
            // shape.
            il.Emit(OpCodes.Ldstr, value);
            if (guid)
                il.Emit(OpCodes.Newobj, module.ImportReference(typeof(Guid).GetConstructor(new[] { typeof(string) })));
            il.Emit(OpCodes.Ret);
            type.Methods.Add(get);
            // The property needs both the getter in Methods and this PropertyDefinition pointing
            // at it.
            type.Properties.Add(new PropertyDefinition(name, Mono.Cecil.PropertyAttributes.None, returnType) { GetMethod = get });
        }

        /// <summary>
        /// A thin 64-bit Mach-O dylib whose exported functions return a uint (as given) or the
        /// address of a UTF-32 string (string) or of raw bytes (byte[], an ANSI string).
        /// </summary>
        static byte[] MachO(int cpu, params (string Symbol, object Value)[] exports)
        {
            // A file offset maps to address vm + offset; headerSize is the 32-byte header plus the
            // 72-byte segment command and the 24-byte symbol table command, and each export gets a
            // 24-byte code slot.
            const ulong vm = 0x100000000;
            const int headerSize = 32 + 72 + 24, slot = 24;
            var code = new List<byte>();
            var data = new List<byte>();
            var symbols = new List<byte>();
            // The string table opens with a zero byte, so the first symbol's name sits at offset
            // 1.
            var strings = new List<byte> { 0 };
            // Data follows the code slots; with the six exports of PlugInExports it starts at 128
            // + 6*24 = 272.
            int dataStart = headerSize + exports.Length * slot;
            foreach (var (symbol, value) in exports)
            {
                var start = code.Count;
                // Each symbol entry is 16 bytes: the name's offset in the string table, four type,
                // section and description bytes, then the address of the function's code slot.
                symbols.AddRange(BitConverter.GetBytes(strings.Count));
                symbols.AddRange(new byte[] { 0x0f, 1, 0, 0 });
                symbols.AddRange(BitConverter.GetBytes(vm + (ulong)(headerSize + start)));
                strings.AddRange(Encoding.ASCII.GetBytes("_" + symbol + "\0"));
                // A uint value is returned as is; any other value returns the address where its
                // bytes are about to be appended, for example vm + 272 for the name string that
                // PlugInExports lists first.
                ulong result = value as uint? ?? vm + (ulong)(dataStart + data.Count);
                // Strings are stored as UTF-32 with a four-byte zero terminator, while byte arrays
                // go in unchanged and so must carry their own terminator, as the version bytes in
                // PlugInExports do.
                if (value is string text)
                    data.AddRange(Encoding.UTF32.GetBytes(text + "\0"));
                else if (value is byte[] bytes)
                    data.AddRange(bytes);
                // The x86-64 sequence loads the 64-bit result into rax in 11 bytes.
                if (cpu == X86_64)
                {
                    code.AddRange(new byte[] { 0x48, 0xb8 });   // mov rax, imm64
                    code.AddRange(BitConverter.GetBytes(result));
                    code.Add(0xc3);                             // ret
                }
                else
                {
                    // movz on lane 0 clears x0 and sets the low 16 bits, movk on lanes 1 to 3
                    // fills the higher chunks while keeping the rest, with the lane number in bits
                    // 21 and up and the 16-bit chunk at bit 5.
                    for (int lane = 0; lane < 4; lane++)        // movz/movk x0, #imm16, lsl lane*16
                        code.AddRange(BitConverter.GetBytes((lane == 0 ? 0xd2800000u : 0xf2800000u) | ((uint)lane << 21)
                            | (uint)((result >> (lane * 16)) & 0xffff) << 5));
                    code.AddRange(BitConverter.GetBytes(0xd65f03c0u)); // ret
                }
                // Both sequences are shorter than the slot (11 or 20 bytes), so 0x90 bytes pad
                // each function to 24 and keep the addresses computed above valid.
                while (code.Count < start + slot)
                    code.Add(0x90);
            }
            // Padding data to a multiple of 8 places the symbol table that follows it on an 8-byte
            // boundary.
            while (data.Count % 8 != 0)
                data.Add(0);
            // In file order the layout is header, code slots, data, symbols, strings, and total
            // covers all of it.
            int symOffset = dataStart + data.Count, strOffset = symOffset + symbols.Count;
            int total = strOffset + strings.Count;

            var file = new MemoryStream();
            var w = new BinaryWriter(file);
            // The header holds the magic, the CPU type, a subtype, the file type, two load
            // commands totalling 96 bytes, then flags and a reserved word.
            w.Write(0xfeedfacfu); w.Write(cpu); w.Write(3); w.Write(6); w.Write(2); w.Write(72 + 24); w.Write(0); w.Write(0);
            w.Write(0x19); w.Write(72); w.Write(Encoding.ASCII.GetBytes("__TEXT".PadRight(16, '\0')));
            // The one segment maps the whole file, offset 0 through total, at address vm with
            // equal maximum and initial protection and no sections.
            w.Write(vm); w.Write((ulong)total); w.Write(0UL); w.Write((ulong)total); w.Write(5); w.Write(5); w.Write(0); w.Write(0);
            // The symbol table command points at symOffset and strOffset and gives the number of
            // symbols and of string bytes.
            w.Write(2); w.Write(24); w.Write(symOffset); w.Write(exports.Length); w.Write(strOffset); w.Write(strings.Count);
            w.Write(code.ToArray()); w.Write(data.ToArray()); w.Write(symbols.ToArray()); w.Write(strings.ToArray());
            return file.ToArray();
        }

        /// <summary>
        /// These are the exports the Mac inspector is expected to read, with the name and service
        /// release varying per test; the version is raw ASCII bytes while every other text becomes
        /// UTF-32.
        /// </summary>
        static (string, object)[] PlugInExports(string name, uint serviceRelease) => new (string, object)[]
        {
            ("RhinoPlugInName", name),
            ("RhinoPlugInVersion", Encoding.ASCII.GetBytes("1.2.3.4\0")),
            ("RhinoPlugInId", "5f0b0a11-0000-4c3e-9a51-7e1f4c9d2a10"),
            ("RhinoPlugInSdkVersion", Sdk8_0),
            ("RhinoPlugInSdkServiceRelease", serviceRelease),
            ("RhinoPlugInDeveloperOrganization", "Ann"),
        };

        [Fact]
        public void ManagedRhp_ReadsVersionTargetSdkAndPlatform()
        {
            var folder = PackageFiles.NewFolder();
            WriteAssembly(Path.Combine(folder, "Garden.rhp"), "RhinoCommon", new Version(8, 0, 23304, 9001), "Rhino.PlugIns.PlugIn", (module, type) =>
            {
                Attribute<AssemblyTitleAttribute>(module, "Garden");
                Attribute<AssemblyInformationalVersionAttribute>(module, "1.4.0");
                Attribute<AssemblyCompanyAttribute>(module, "Ann");
                // The framework string is expected to split into the name .NETCoreApp and Version
                // 7.0, as asserted below.
                Attribute<TargetFrameworkAttribute>(module, ".NETCoreApp,Version=v7.0");
            });

            // The inspector is looked up from the folder, which holds the single .rhp file.
            var info = Content.GetInspector(folder).Inspect();

            Assert.Equal(("Garden", "1.4.0", "Ann"), (info.Name, info.Version, info.Authors.Single()));
            Assert.Equal(new Version(8, 0, 23304, 9001), info.RhinoSdkReferenceVersion);
            Assert.Equal((".NETCoreApp", new Version(7, 0)), (info.TargetFramework, info.TargetFrameworkVersion));
            Assert.Equal(InspectionArchitecture.AnyCPU, info.Architecture);
            Assert.Empty(info.Messages);
        }

        [Fact]
        public void Gha_ReadsNameVersionAuthorAndGrasshopperVersion()
        {
            var file = WriteAssembly(Path.Combine(PackageFiles.NewFolder(), "Seeds.gha"), "Grasshopper", new Version(8, 0, 23304, 9001),
                "Grasshopper.Kernel.GH_AssemblyInfo", (module, type) =>
                {
                    Getter(module, type, "Name", "Seeds");
                    Getter(module, type, "Version", "2.1.0");
                    Getter(module, type, "AuthorName", "Ann");
                    Getter(module, type, "AuthorContact", "https://example.org");
                    Getter(module, type, "Description", "Seeds for Grasshopper");
                    // guid: true makes this getter construct a Guid, which the test expects back
                    // as info.Id.
                    Getter(module, type, "Id", "0d4c2a9e-3b7a-4f1e-8c25-6a3f0e7d9b14", guid: true);
                });

            var info = Content.GetInspector(file).Inspect();

            Assert.Equal(("Seeds", "2.1.0", "Ann", "https://example.org"), (info.Name, info.Version, info.Authors.Single(), info.Url));
            Assert.Equal(new Guid("0d4c2a9e-3b7a-4f1e-8c25-6a3f0e7d9b14"), info.Id);
            Assert.Equal(new Version(8, 0, 23304, 9001), info.GrasshopperVersion);
            Assert.Empty(info.Messages);
            // The expected tag combines 8.0 from the Grasshopper reference with any.
            Assert.Equal("rh8_0-any", DistributionTag.FromInspectionInfo(info).ToString());
        }

        [Fact]
        public void Gha_WithComputedVersion_WarnsWhenGrasshopperCannotBeLoaded()
        {
            var file = WriteAssembly(Path.Combine(PackageFiles.NewFolder(), "Roots.gha"), "Grasshopper", new Version(8, 0, 23304, 9001),
                "Grasshopper.Kernel.GH_AssemblyInfo", (module, type) =>
                {
                    Getter(module, type, "Name", "Roots");
                    Getter(module, type, "Version", "2.1.0");
                    // A string.Intern call after the ldstr leaves the returned value unchanged,
                    // but the getter is no longer a bare constant, so the test expects a null
                    // Version, a warning about it and a failed load.
                    var version = type.Methods.Single(m => m.Name == "get_Version").Body.GetILProcessor();
                    version.InsertAfter(version.Body.Instructions[0], version.Create(OpCodes.Call,
                        module.ImportReference(typeof(string).GetMethod("Intern", new[] { typeof(string) }))));
                });

            var info = Content.GetInspector(file).Inspect();

            Assert.Equal("Roots", info.Name);
            Assert.Null(info.Version);
            Assert.Contains(info.Messages, m => m.Message == "Couldn't work out the Version of Roots.gha");
            Assert.Contains(info.Messages, m => m.Message.StartsWith("Couldn't load Roots.gha to read the rest of its GH_AssemblyInfo"));
        }

        [Fact]
        public void MacBundle_ReadsX86_64Exports_AndTagsMac()
        {
            var folder = PackageFiles.NewFolder();
            // A Mac plug-in here is a folder named like the .rhp, with the binary at
            // Contents/MacOS under the plug-in's name.
            var macos = Directory.CreateDirectory(Path.Combine(folder, "Garden.rhp", "Contents", "MacOS")).FullName;
            File.WriteAllBytes(Path.Combine(macos, "Garden"), MachO(X86_64, PlugInExports("Garden", Sdk8_1)));

            var info = Content.GetInspector(folder).Inspect();

            Assert.True(info.IsMacRhpBundle);
            Assert.Equal(("Garden", "1.2.3.4", "Ann"), (info.Name, info.Version, info.Authors.Single()));
            Assert.Equal(new Guid("5f0b0a11-0000-4c3e-9a51-7e1f4c9d2a10"), info.Id);
            Assert.Equal((new Version(8, 0), new Version(8, 1)), (info.RhinoSdkVersion, info.RhinoSdkServiceRelease));
            Assert.Empty(info.Messages);
            // The expected tag takes 8.1 from the service release export and mac from the bundle.
            Assert.Equal("rh8_1-mac", DistributionTag.FromInspectionInfo(info).ToString());
        }

        [Fact]
        public void MachO_PrefersArm64Slice_AndReportsOtherCpus()
        {
            var folder = PackageFiles.NewFolder();
            // The two thin files are joined under a big-endian fat header, with the x86_64 slice
            // first.
            var slices = new[] { MachO(X86_64, PlugInExports("Intel", Sdk8_0)), MachO(Arm64, PlugInExports("Arm", Sdk8_0)) };
            var fat = new List<byte>();
            void BigEndian(int value) => fat.AddRange(BitConverter.GetBytes(value).Reverse());
            BigEndian(unchecked((int)0xcafebabe)); BigEndian(2);
            // The fat header is 8 bytes plus 20 per slice, 48 here, padded to 64, so the first
            // slice starts at 64 and the second right after it.
            int offset = 64;
            foreach (var (slice, cpu) in slices.Zip(new[] { X86_64, Arm64 }))
            {
                // Each entry holds CPU type, subtype, offset, size and alignment.
                BigEndian(cpu); BigEndian(0); BigEndian(offset); BigEndian(slice.Length); BigEndian(3);
                offset += slice.Length;
            }
            while (fat.Count < 64)
                fat.Add(0);
            fat.AddRange(slices.SelectMany(s => s));
            File.WriteAllBytes(Path.Combine(folder, "Both.rhp"), fat.ToArray());
            // CPU type 12 is neither X86_64 nor Arm64, so this single-slice file is expected to be
            // rejected.
            File.WriteAllBytes(Path.Combine(folder, "Arm32.rhp"), MachO(12, PlugInExports("Arm32", Sdk8_0)));

            var both = new RhinoPlugInInspector(Path.Combine(folder, "Both.rhp")).Inspect();

            // Getting Arm back although the Intel slice comes first shows that the arm64 slice is
            // chosen.
            Assert.Equal(("Arm", new Version(8, 0)), (both.Name, both.RhinoSdkVersion));
            var message = Content.GetMessages(Path.Combine(folder, "Arm32.rhp")).Single();
            Assert.Equal((LogLevel.Error, "Arm32.rhp has no arm64 or x86_64 code"), (message.Level, message.Message));
        }

        [Fact]
        public void UnknownFile_HasNoInspector_AndWindowsCppRhpFailsElsewhere()
        {
            var folder = PackageFiles.NewFolder();
            var text = Path.Combine(folder, "readme.txt");
            File.WriteAllText(text, "not a plug-in");
            var native = Path.Combine(folder, "Native.rhp");
            File.WriteAllBytes(native, Encoding.ASCII.GetBytes("MZ not a managed assembly"));

            Assert.Null(Content.GetInspector(text));
            Assert.Empty(Content.GetMessages(text));
            // On Windows the test stops here, so the message for a native plug-in is only checked
            // on other platforms.
            if (OperatingSystem.IsWindows())
                return;
            var message = Content.GetMessages(native).Single();
            Assert.Equal((LogLevel.Error, "Inspection failed (can't inspect Windows C++ plug-in)"), (message.Level, message.Message));
        }
    }
}
