/*
 * Maps an Apple executable into memory, splits a multi-architecture container into its 64-bit
 * slices, and for each slice records its segments and a table from exported names to addresses.
 * The table comes from the export trie when one is present and from the symbol table otherwise.
 * Callers use Open, then HasExport or the TryEvaluate methods. These look the name up with a
 * leading underscore, step through at most 32 instructions of the function on ARM64 or x86-64
 * while tracking constant register values, and return what the return register holds. Addresses
 * are turned back into file offsets through the segment list to read UTF-32 or UTF-8 strings, and
 * all images from one file share a reference-counted mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace Yak.Helpers
{
    /// <summary>
    /// Minimal 64-bit Mach-O reader.  Resolves exported symbols and evaluates
    /// short functions that only load a constant into the return register.
    /// </summary>
    internal class MachOImage : IDisposable
    {
        /// <summary>
        /// The thin 64-bit magic is compared little-endian, while the two container magics are
        /// compared big-endian, because container headers are stored big-endian.
        /// </summary>
        private const uint MH_MAGIC_64   = 0xfeedfacf;
        private const uint FAT_MAGIC     = 0xcafebabe;
        private const uint FAT_MAGIC_64  = 0xcafebabf;
        /// <summary>
        /// The CPU type read at header offset 4 decides which instruction evaluator TryEvaluate
        /// runs; any other value leaves the image unable to evaluate.
        /// </summary>
        private const int CPU_TYPE_X86_64 = 0x01000007;
        private const int CPU_TYPE_ARM64  = 0x0100000c;
        private const uint LC_SEGMENT_64      = 0x19;
        private const uint LC_SYMTAB          = 0x02;
        private const uint LC_DYLD_INFO       = 0x22;
        private const uint LC_DYLD_INFO_ONLY  = 0x80000022;
        private const uint LC_DYLD_EXPORTS_TRIE = 0x80000033;

        /// <summary>
        /// The mapping is shared by every slice of one file; each image holds one reference on it
        /// and gives it back in Dispose.
        /// </summary>
        private readonly MappedFile _file;
        /// <summary>
        /// Bounds of this slice inside the mapping: load-command, table and segment file offsets
        /// are relative to _start and are checked against _end.
        /// </summary>
        private readonly long _start, _end;
        private readonly List<Segment> _segments = new List<Segment>();
        /// <summary>
        /// Keys are names exactly as stored in the binary, including the leading underscore, and
        /// ordinal comparison keeps them case-sensitive.
        /// </summary>
        private readonly Dictionary<string, ulong> _exports =
            new Dictionary<string, ulong>(StringComparer.Ordinal);
        /// <summary>
        /// VM address of the __TEXT segment, which is added to image-relative export-trie
        /// addresses; it stays zero when there is no __TEXT segment.
        /// </summary>
        private ulong _base;

        public enum Cpu { Unknown, Arm64, X86_64 }
        public Cpu Architecture { get; private set; }

        /// <summary>
        /// Only TryParse creates images, and it takes a reference on the mapping before doing so.
        /// </summary>
        private MachOImage(MappedFile file, long start, long length)
        {
            _file = file;
            _start = start;
            _end = start + length;
        }

        public void Dispose()
        {
            // Drops this image's reference; the view and mapping close once the last image from
            // the same file is disposed.
            _file.Release();
        }

        /// <summary>
        /// Checks the first four bytes without mapping the file; a missing file, a short read, an
        /// I/O error or denied access all give false rather than an exception.
        /// </summary>
        public static bool IsMachO(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;

                using (var stream = File.OpenRead(path))
                {
                    var header = new byte[4];
                    if (stream.Read(header, 0, 4) != 4) return false;
                    // The same four bytes are read both ways, because thin headers are compared
                    // little-endian and container headers big-endian.
                    uint le = BitConverter.ToUInt32(header, 0);
                    uint be = ReadBigEndian(header, 0);
                    return le == MH_MAGIC_64 || be == FAT_MAGIC || be == FAT_MAGIC_64;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns one image per 64-bit slice that parses, and the caller must dispose each one. An
        /// empty list means the file is under eight bytes or no slice parsed; slices that are not
        /// thin 64-bit images are skipped without error.
        /// </summary>
        public static IList<MachOImage> Open(string path)
        {
            var result = new List<MachOImage>();
            // MappedFile.Open returns null for files under eight bytes.
            var file = MappedFile.Open(path);
            if (file == null) return result;

            try
            {
                var magicBytes = file.ReadBytes(0, 8);
                uint magic = ReadBigEndian(magicBytes, 0);

                if (magic == FAT_MAGIC || magic == FAT_MAGIC_64)
                {
                    bool fat64 = magic == FAT_MAGIC_64;
                    // The entry count follows the magic. Entries start at offset 8 and take 20
                    // bytes in the 32-bit form or 32 bytes in the 64-bit form.
                    int count = (int)ReadBigEndian(magicBytes, 4);
                    int entrySize = fat64 ? 32 : 20;
                    for (int i = 0; i < count; i++)
                    {
                        // For example, entry 2 of a 64-bit table starts at 8 + 2 × 32 = 72; the
                        // loop stops at the first entry that would run past the file.
                        long entryOffset = 8 + (long)i * entrySize;
                        if (entryOffset + entrySize > file.Length) break;
                        var entry = file.ReadBytes(entryOffset, entrySize);
                        // The offset is at byte 8 in both forms. The size is at byte 12 in the
                        // 32-bit form and at byte 16 in the 64-bit form, where the offset fills 8
                        // bytes.
                        long offset = (long)(fat64
                            ? ReadBigEndian64(entry, 8)
                            : ReadBigEndian(entry, 8));
                        long size = (long)(fat64
                            ? ReadBigEndian64(entry, 16)
                            : ReadBigEndian(entry, 12));
                        // A slice that runs past the file is skipped, and the non-negative checks
                        // reject 64-bit values whose cast to long came out negative.
                        if (offset >= 0 && size >= 0 && offset + size <= file.Length)
                        {
                            var slice = TryParse(file, offset, size);
                            if (slice != null) result.Add(slice);
                        }
                    }
                }
                else
                {
                    // Not a container, so the whole file is tried as one thin image.
                    var single = TryParse(file, 0, file.Length);
                    if (single != null) result.Add(single);
                }
            }
            finally
            {
                // Drops the reference made by MappedFile.Open; each returned image holds its own,
                // so the mapping only closes here when no slice parsed.
                file.Release();
            }
            return result;
        }

        /// <summary>
        /// Returns null when the range is shorter than the 32-byte header or lacks the thin 64-bit
        /// magic. The reference is taken before the image exists so that Dispose on failure
        /// balances it, and read exceptions still propagate after that release.
        /// </summary>
        private static MachOImage TryParse(MappedFile file, long start, long length)
        {
            if (length < 32 || file.ReadUInt32(start) != MH_MAGIC_64) return null;
            file.AddRef();
            var image = new MachOImage(file, start, length);
            try
            {
                if (!image.ReadLoadCommands())
                {
                    image.Dispose();
                    return null;
                }
            }
            catch
            {
                image.Dispose();
                throw;
            }
            return image;
        }

        /// <summary>
        /// Walks ncmds load commands starting right after the 32-byte header, advancing by each
        /// command's own size, and rejects the whole image if any command is shorter than its fixed
        /// fields or runs past the slice. Segments are collected, and the last symbol-table and
        /// export-trie locations seen win. After the loop, __TEXT supplies the base address, the
        /// trie is read, and the symbol table is read only if the trie produced no exports.
        /// </summary>
        private bool ReadLoadCommands()
        {
            int cputype = _file.ReadInt32(_start + 4);
            Architecture = cputype == CPU_TYPE_ARM64
                ? Cpu.Arm64
                : (cputype == CPU_TYPE_X86_64 ? Cpu.X86_64 : Cpu.Unknown);

            uint ncmds = _file.ReadUInt32(_start + 16);
            long cmdOffset = _start + 32;
            long symOffset = 0, nSyms = 0, strOffset = 0, strSize = 0;
            long trieOffset = 0, trieSize = 0;

            int cmdSize;
            // cmdSize is always assigned before the increment runs, because every path that
            // reaches the next iteration reads it first.
            for (uint i = 0; i < ncmds; i++, cmdOffset += cmdSize)
            {
                if (cmdOffset + 8 > _end) return false;
                uint cmd = _file.ReadUInt32(cmdOffset);
                cmdSize = _file.ReadInt32(cmdOffset + 4);
                // A minimum of 8 covers the cmd and cmdsize fields and makes the offset always
                // move forward, so the loop cannot stall on one command.
                if (cmdSize < 8 || cmdOffset + cmdSize > _end) return false;

                if (cmd == LC_SEGMENT_64)
                {
                    // 56 bytes reach through the filesize field: a 16-byte name at offset 8
                    // followed by four 64-bit fields.
                    if (cmdSize < 56) return false;
                    _segments.Add(new Segment
                    {
                        Name = ReadFixedString(_file.ReadBytes(cmdOffset + 8, 16)),
                        VmAddr = _file.ReadUInt64(cmdOffset + 24),
                        VmSize = _file.ReadUInt64(cmdOffset + 32),
                        FileOff = _file.ReadUInt64(cmdOffset + 40),
                        FileSize = _file.ReadUInt64(cmdOffset + 48)
                    });
                }
                else if (cmd == LC_SYMTAB)
                {
                    if (cmdSize < 24) return false;
                    // These offsets are relative to the slice; _start is added only when the
                    // tables are read.
                    symOffset = _file.ReadUInt32(cmdOffset + 8);
                    nSyms = _file.ReadInt32(cmdOffset + 12);
                    strOffset = _file.ReadUInt32(cmdOffset + 16);
                    strSize = _file.ReadInt32(cmdOffset + 20);
                }
                else if (cmd == LC_DYLD_INFO || cmd == LC_DYLD_INFO_ONLY)
                {
                    if (cmdSize < 48) return false;
                    // The export offset and size sit at bytes 40 and 44, after the rebase, bind,
                    // weak-bind and lazy-bind offset and size pairs.
                    trieOffset = _file.ReadUInt32(cmdOffset + 40);
                    trieSize = _file.ReadInt32(cmdOffset + 44);
                }
                else if (cmd == LC_DYLD_EXPORTS_TRIE)
                {
                    if (cmdSize < 16) return false;
                    trieOffset = _file.ReadUInt32(cmdOffset + 8);
                    trieSize = _file.ReadInt32(cmdOffset + 12);
                }
            }

            // This must run after all commands are read and before the trie is parsed, because
            // trie addresses are offsets from this base.
            foreach (var segment in _segments)
            {
                if (segment.Name == "__TEXT")
                {
                    _base = segment.VmAddr;
                    break;
                }
            }

            if (trieSize > 0)
                ReadExportTrie(_start + trieOffset, _start + trieOffset + trieSize);

            // The symbol table is a fallback, used only when there is no trie or it yielded no
            // exports; negative counts read from the file skip it or fail its range check.
            if (_exports.Count == 0 && nSyms > 0)
                ReadSymbolTable(_start + symOffset, (int)nSyms, _start + strOffset, (int)strSize);

            return true;
        }

        /// <summary>
        /// Walks the export trie depth-first with an explicit stack of node offset and accumulated
        /// name. Each node opens with a ULEB size of terminal info; when that size is non-zero,
        /// flags and an address follow and the accumulated name is a symbol. Next come a one-byte
        /// child count and, for each child, a zero-terminated label and a ULEB child offset from
        /// the trie start. Offsets outside the data are skipped rather than thrown on.
        /// </summary>
        private void ReadExportTrie(long trieStart, long trieEnd)
        {
            if (trieStart < _start || trieEnd > _end || trieEnd <= trieStart) return;
            // The checked cast throws OverflowException for a trie larger than int.MaxValue bytes.
            byte[] data = _file.ReadBytes(trieStart, checked((int)(trieEnd - trieStart)));
            int n = data.Length;
            var stack = new Stack<KeyValuePair<int, string>>();
            stack.Push(new KeyValuePair<int, string>(0, ""));
            // Visiting at most 100000 nodes stops a trie whose child offsets loop back on
            // themselves.
            int guard = 0;
            while (stack.Count > 0 && guard++ < 100000)
            {
                var item = stack.Pop();
                int p = item.Key;
                if (p < 0 || p >= n) continue;
                ulong term = ReadUleb(data, ref p);
                if (term > 0)
                {
                    // Terminal info is read through a copy of the cursor, and p then jumps by the
                    // declared size, so any unread trailing fields are skipped.
                    int tp = p;
                    ulong flags = ReadUleb(data, ref tp);
                    bool weakDef = (flags & 0x04) != 0;
                    bool reExport = (flags & 0x08) != 0;
                    // Weak definitions and re-exports are left out of the table.
                    if (!weakDef && !reExport)
                    {
                        ulong address = ReadUleb(data, ref tp);
                        // Kind 2 addresses are kept as they are, and all other kinds are offsets
                        // from the __TEXT base; for example, base 0x100000000 plus offset 0x3f20
                        // gives 0x100003f20.
                        ulong kind = flags & 0x03; // EXPORT_SYMBOL_FLAGS_KIND_MASK
                        _exports[item.Value] = kind == 2 ? address : _base + address;
                    }
                    p += (int)term;
                }
                if (p >= n) continue;
                // The child count is a single byte, so a node has at most 255 children.
                int edgeCount = data[p++];
                for (int i = 0; i < edgeCount && p < n; i++)
                {
                    // A label with no terminating zero ends this node's children.
                    int zero = Array.IndexOf(data, (byte)0, p, n - p);
                    if (zero < 0) break;
                    string label = Encoding.ASCII.GetString(data, p, zero - p);
                    p = zero + 1;
                    ulong child = ReadUleb(data, ref p);
                    // The child's name is the parent's name plus the edge label; for example,
                    // "_Get" and "Version" give "_GetVersion".
                    stack.Push(new KeyValuePair<int, string>((int)child, item.Value + label));
                }
            }
        }

        /// <summary>
        /// Reads 16-byte symbol entries, each with a string index at byte 0, a type byte at byte 4
        /// and a value at byte 8. An entry is kept only when it is external, has all of type bits
        /// 0x0e set and has none of the high type bits; its name runs from the string index to the
        /// next zero byte. A later entry overwrites an earlier one of the same name.
        /// </summary>
        private void ReadSymbolTable(long symOffset, int nSyms, long strOffset, int strSize)
        {
            // Both tables must lie inside the slice before anything is read.
            long symEnd = symOffset + (long)nSyms * 16;
            long strEnd = strOffset + strSize;
            if (symOffset < _start || strOffset < _start || strSize <= 0 || symEnd > _end || strEnd > _end)
                return;

            byte[] strings = _file.ReadBytes(strOffset, checked((int)strSize));
            for (int i = 0; i < nSyms; i++)
            {
                long o = symOffset + i * 16L;
                byte[] sym = _file.ReadBytes(o, 16);
                int strx = BitConverter.ToInt32(sym, 0);
                byte type = sym[4];
                // N_EXT external definitions only: a local/STAB entry of the same
                // name can shadow the real global in a single exact-match dictionary.
                bool external = (type & 0x01) != 0;
                bool defined = (type & 0x0e) == 0x0e;
                bool otherSection = (type & 0xe0) != 0;
                if (!external || !defined || otherSection || strx < 0 || strx >= strSize) continue;
                // A name with no terminating zero in the string table is skipped.
                int zero = Array.IndexOf(strings, (byte)0, strx);
                if (zero < 0) continue;

                string name = Encoding.ASCII.GetString(strings, strx, zero - strx);
                // The value is used directly as a virtual address, with no base added as it is for
                // trie entries.
                _exports[name] = BitConverter.ToUInt64(sym, 8);
            }
        }

        /// <summary>
        /// Callers pass the name without the underscore stored in the binary, so "Foo" looks up
        /// "_Foo".
        /// </summary>
        public bool HasExport(string name)
        {
            return _exports.ContainsKey("_" + name);
        }

        /// <summary>
        /// Keeps the low 32 bits of the return register; for example, 0x100000005 yields 5.
        /// </summary>
        public bool TryEvaluateUInt(string name, out uint value)
        {
            value = 0;
            if (!TryEvaluate(name, out ulong result)) return false;
            value = unchecked((uint)result);
            return true;
        }

        /// <summary>
        /// The function's return value is treated as the address of a zero-terminated string of
        /// 4-byte characters.
        /// </summary>
        public bool TryEvaluateWideString(string name, out string value)
        {
            value = null;
            return TryEvaluate(name, out ulong address) && TryReadWideString(address, out value);
        }

        /// <summary>
        /// The function's return value is treated as the address of a zero-terminated byte string,
        /// decoded as UTF-8.
        /// </summary>
        public bool TryEvaluateAnsiString(string name, out string value)
        {
            value = null;
            return TryEvaluate(name, out ulong address) && TryReadAnsiString(address, out value);
        }

        /// <summary>
        /// Dispatches on the slice's CPU; an unknown CPU always fails.
        /// </summary>
        private bool TryEvaluate(string name, out ulong result)
        {
            result = 0;
            if (!_exports.TryGetValue("_" + name, out ulong pc)) return false;
            switch (Architecture)
            {
            case Cpu.Arm64:
                return TryEvaluateArm64(pc, out result);
            case Cpu.X86_64:
                return TryEvaluateX86_64(pc, out result);
            default:
                return false;
            }
        }

        /// <summary>
        /// Reads 4-byte units until one is zero, up to 4096 units, and each unit's address must map
        /// to file data. The collected bytes are decoded as little-endian UTF-32. Hitting the limit
        /// or an address outside the segments gives false.
        /// </summary>
        private bool TryReadWideString(ulong address, out string value)
        {
            value = null;
            var chars = new List<byte>();
            for (int i = 0; i < 4096; i++)
            {
                if (!TryFileOffset(address + (ulong)(i * 4), 4, out long offset)) return false;
                byte[] c = _file.ReadBytes(offset, 4);
                if (BitConverter.ToUInt32(c, 0) == 0)
                {
                    value = Encoding.UTF32.GetString(chars.ToArray());
                    return true;
                }
                chars.AddRange(c);
            }
            return false;
        }

        /// <summary>
        /// Checks that each address up to the terminating zero maps to file data, scanning at most
        /// 4096 bytes, then decodes the bytes before the zero in one read. For example, a string at
        /// 0x100004000 whose zero is at 0x100004005 yields five bytes.
        /// </summary>
        private bool TryReadAnsiString(ulong address, out string value)
        {
            value = null;
            if (!TryFileOffset(address, 1, out long start)) return false;
            for (int i = 0; i < 4096; i++)
            {
                if (!TryFileOffset(address + (ulong)i, 1, out long p)) return false;
                if (_file.ReadByte(p) == 0)
                {
                    value = Encoding.UTF8.GetString(_file.ReadBytes(start, i));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps a VM address to an absolute mapping offset using the first segment whose
        /// file-backed range holds all count bytes; segments with no file data are skipped, so
        /// zero-fill memory never resolves. For example, VmAddr 0x100000000, FileOff 0 and address
        /// 0x100003f20 give _start + 0x3f20.
        /// </summary>
        private bool TryFileOffset(ulong address, int count, out long offset)
        {
            offset = 0;
            foreach (var segment in _segments)
            {
                if (segment.FileSize == 0) continue;
                if (address < segment.VmAddr || address + (ulong)count > segment.VmAddr + segment.FileSize) continue;
                ulong off = segment.FileOff + (address - segment.VmAddr);
                // The bytes must also fit inside this slice, not just inside the segment.
                if (off + (ulong)count > (ulong)(_end - _start)) return false;
                offset = _start + (long)off;
                return true;
            }
            return false;
        }

        private bool TryReadU32(ulong address, out uint value)
        {
            value = 0;
            if (!TryFileOffset(address, 4, out long offset)) return false;
            value = _file.ReadUInt32(offset);
            return true;
        }

        /// <summary>
        /// Steps through at most 32 ARM64 instructions from pc, keeping a value and a known flag
        /// for registers 0 to 30; index 31 is the zero register. Constant-building instructions set
        /// registers, branches and hints are followed or skipped, and loads and stores only clear
        /// what they may overwrite. Any other instruction fails. On ret the result is x0, which
        /// counts only if x0 is known.
        /// </summary>
        private bool TryEvaluateArm64(ulong pc, out ulong result)
        {
            result = 0;
            var regs = new ulong[32];
            var known = new bool[32];
            for (int step = 0; step < 32; step++)
            {
                // Each instruction is read from file data, so a pc outside the file-backed
                // segments fails.
                if (!TryReadU32(pc, out uint insn)) return false;
                ulong nextPc = pc + 4;

                // This matches ret with any register field, but x0 is always what gets reported.
                if ((insn & 0xfffffc1f) == 0xd65f0000) // ret
                {
                    result = regs[0];
                    return known[0];
                }
                if ((insn & 0xfc000000) == 0x14000000) // b imm26
                {
                    // The offset is a signed count of 4-byte words; for example, an imm26 of all
                    // ones means -1, a jump back of 4 bytes. Only unconditional branches are
                    // followed, and the step limit ends loops.
                    nextPc = pc + (ulong)(SignExtend(insn & 0x03ffffff, 26) * 4);
                    pc = nextPc;
                    continue;
                }
                if ((insn & 0xfffff01f) == 0xd503201f) // hint (nop, bti, pac...)
                {
                    pc = nextPc;
                    continue;
                }
                // The hw field picks which 16-bit lane the immediate fills.
                if ((insn & 0x1f800000) == 0x12800000) // mov[n|z|k] wd, #imm16, lsl sh*16
                {
                    bool sf = (insn >> 31) != 0;
                    uint opc = (insn >> 29) & 0x3;
                    int shift = ((int)(insn >> 21) & 0x3) * 16;
                    // For example, movz w0, #0x1234, lsl 16 gives imm = 0x12340000.
                    ulong imm = (ulong)((insn >> 5) & 0xffff) << shift;
                    int rd = (int)(insn & 0x1f);
                    ulong value;
                    switch (opc)
                    {
                    case 0: // movn
                        // movn stores the inverted immediate; for example, movn w0, #0 gives
                        // 0xffffffff after the 32-bit mask.
                        value = ~imm;
                        break;
                    case 2: // movz
                        value = imm;
                        break;
                    case 3: // movk
                        if (!known[rd]) return false;
                        // movk replaces only its own 16-bit lane of an already known register, so
                        // a movz and movk chain builds a full constant.
                        value = (regs[rd] & ~(0xffffUL << shift)) | imm;
                        break;
                    default:
                        return false;
                    }
                    // 32-bit forms clear the upper half, as a write to a w register does.
                    Set(regs, known, rd, sf ? value : value & 0xffffffff);
                    pc = nextPc;
                    continue;
                }
                // Only logical-immediate OR with the zero register as source is accepted, which
                // makes it a plain move of the decoded bitmask.
                if ((insn & 0x7f800000) == 0x32000000 && ((insn >> 5) & 0x1f) == 0x1f) // orr wd/xd, wzr/xzr, #imm
                {
                    bool sf = (insn >> 31) != 0;
                    uint n = (insn >> 22) & 0x1;
                    uint immr = (insn >> 16) & 0x3f;
                    uint imms = (insn >> 10) & 0x3f;
                    int rd = (int)(insn & 0x1f);
                    // An immediate encoding that cannot be decoded fails the whole evaluation.
                    if (!TryDecodeBitMask(sf, n, immr, imms, out ulong mask)) return false;
                    Set(regs, known, rd, mask);
                    pc = nextPc;
                    continue;
                }
                if ((insn & 0x9f000000) == 0x90000000) // adrp xd
                {
                    // The 21-bit signed page count comes from the immhi and immlo fields, is
                    // shifted by 12 and is added to pc with its low 12 bits cleared; for example,
                    // pc 0x100003f24 and a count of 1 give 0x100004000.
                    long imm = (long)SignExtend(((insn >> 5) & 0x7ffff) << 2 | ((insn >> 29) & 0x3), 21) << 12;
                    Set(regs, known, (int)(insn & 0x1f), (pc & ~0xfffUL) + (ulong)imm);
                    pc = nextPc;
                    continue;
                }
                if ((insn & 0x9f000000) == 0x10000000) // adr xd
                {
                    // Uses the same 21-bit immediate as adrp, but as a byte offset from pc itself.
                    long imm = SignExtend(((insn >> 5) & 0x7ffff) << 2 | ((insn >> 29) & 0x3), 21);
                    Set(regs, known, (int)(insn & 0x1f), pc + (ulong)imm);
                    pc = nextPc;
                    continue;
                }
                // Add or subtract with an immediate lets adrp followed by add produce a full
                // address; the sh bit shifts the 12-bit immediate left by 12.
                if ((insn & 0x7f800000) == 0x11000000 || (insn & 0x7f800000) == 0x51000000) // add/sub xd, xn, #imm
                {
                    bool sf = (insn >> 31) != 0;
                    bool sub = (insn & 0x40000000) != 0;
                    int rn = (int)((insn >> 5) & 0x1f);
                    int rd = (int)(insn & 0x1f);
                    // Register 31 means the stack pointer here, which is never tracked: a result
                    // computed from it marks rd unknown, and a write to it is ignored.
                    if (rn != 31 && rd != 31)
                    {
                        // A source register whose value is unknown fails the evaluation.
                        if (!known[rn]) return false;
                        ulong imm = ((insn >> 10) & 0xfff) << (((insn >> 22) & 0x1) != 0 ? 12 : 0);
                        ulong value = sub ? regs[rn] - imm : regs[rn] + imm;
                        Set(regs, known, rd, sf ? value : value & 0xffffffff);
                    }
                    else if (rd != 31)
                    {
                        known[rd] = false;
                    }
                    pc = nextPc;
                    continue;
                }
                // Register-to-register move encoded as orr with the zero register; a source of 31
                // reads as zero.
                if ((insn & 0x7fe0ffe0) == 0x2a0003e0) // mov wd/xd, wm/xm
                {
                    bool sf = (insn >> 31) != 0;
                    int rm = (int)((insn >> 16) & 0x1f);
                    int rd = (int)(insn & 0x1f);
                    if (rm == 31)
                    {
                        Set(regs, known, rd, 0);
                    }
                    else if (known[rm])
                    {
                        Set(regs, known, rd, sf ? regs[rm] : regs[rm] & 0xffffffff);
                    }
                    else
                    {
                        // Copying an unknown register only marks the target unknown, without
                        // failing, because the value may never reach x0.
                        known[rd] = false;
                    }
                    pc = nextPc;
                    continue;
                }
                // Memory is not modelled: any register a load may write, and any base register
                // changed by writeback, becomes unknown.
                if ((insn & 0x0a000000) == 0x08000000) // loads and stores: forget the registers they may overwrite
                {
                    int rt = (int)(insn & 0x1f);
                    int rn = (int)((insn >> 5) & 0x1f);
                    if ((insn & 0x3a000000) == 0x28000000) // load/store pair
                    {
                        if ((insn & 0x00400000) != 0) // load
                        {
                            known[rt] = false;
                            // The second register of a pair is in bits 10 to 14.
                            known[(int)((insn >> 10) & 0x1f)] = false;
                        }
                        if ((insn & 0x00800000) != 0) // base register writeback
                            known[rn] = false;
                    }
                    else if ((insn & 0x3a000000) == 0x38000000) // load/store register
                    {
                        // A non-zero opc field covers the loads, so the target register can no
                        // longer be trusted to hold its value.
                        if (((insn >> 22) & 0x3) != 0) // not a store
                            known[rt] = false;
                        uint mode = (insn >> 10) & 0x3;
                        // Unsigned-offset and register-offset forms leave the base unchanged; only
                        // the pre- and post-index forms write it back.
                        if ((insn & 0x01000000) == 0 && (insn & 0x00200000) == 0 && (mode == 1 || mode == 3)) // pre/post-index writeback
                            known[rn] = false;
                    }
                    else
                    {
                        // Other encodings in this group are treated as possibly writing rt.
                        known[rt] = false;
                    }
                    pc = nextPc;
                    continue;
                }

                // An unrecognised instruction fails rather than being skipped.
                return false;
            }
            // Using up all 32 steps without reaching ret also fails.
            return false;
        }

        /// <summary>
        /// Writes to register 31 are dropped, so the zero register never becomes known.
        /// </summary>
        private static void Set(ulong[] regs, bool[] known, int rd, ulong value)
        {
            if (rd == 31) return; // xzr
            regs[rd] = value;
            known[rd] = true;
        }

        /// <summary>
        /// Flipping the sign bit and subtracting it back extends the sign; for example, 26-bit
        /// 0x3ffffff gives -1 and 0x1 gives 1.
        /// </summary>
        private static long SignExtend(ulong value, int bits)
        {
            ulong mask = 1UL << (bits - 1);
            return (long)((value ^ mask) - mask);
        }

        /// <summary>
        /// Decodes a logical immediate. The element size comes from the highest set bit of N joined
        /// with the inverted imms, imms gives the count of ones minus one, immr rotates them right,
        /// and the element repeats across 64 bits. For example, sf false, N 0, immr 0 and imms
        /// 0b000111 give a 32-bit element 0xff, so the mask is 0xff.
        /// </summary>
        private static bool TryDecodeBitMask(bool sf, uint n, uint immr, uint imms, out ulong mask)
        {
            mask = 0;
            int length = -1;
            uint combined = (n << 6) | ((~imms) & 0x3f);
            for (int i = 6; i >= 0; i--)
                if ((combined & (1u << i)) != 0) { length = i; break; }
            // A length of 0 would mean a 1-bit element, which has no valid encoding.
            if (length < 1) return false;

            int size = 1 << length;
            uint levels = (uint)(size - 1);
            uint s = imms & levels;
            if (s == levels) return false; // reserved all-ones element
            uint r = immr & levels;
            // Sets the low s + 1 bits; the 64-bit case is split out so it never shifts by 64.
            ulong ones = size == 64 ? (ulong.MaxValue >> (63 - (int)s)) : ((1UL << ((int)s + 1)) - 1);
            // Rotates right by r within the element, then masks back to the element width.
            ulong value = r == 0 ? ones : (((ones >> (int)r) | (ones << (size - (int)r))) & (size == 64 ? ulong.MaxValue : ((1UL << size) - 1)));
            ulong result = 0;
            // Repeats the element to fill 64 bits; for example, a 16-bit element 0x00ff gives
            // 0x00ff00ff00ff00ff.
            for (int shift = 0; shift < 64; shift += size)
                result |= value << shift;
            mask = sf ? result : result & 0xffffffff;
            return true;
        }

        /// <summary>
        /// Reads up to ten bytes at pc and recognises a short list of x86-64 instruction forms,
        /// following jumps and skipping nops and frame setup until ret. The result is whatever the
        /// last recognised move into eax or rax left. Any other byte sequence, or 32 steps without
        /// ret, fails.
        /// </summary>
        private bool TryEvaluateX86_64(ulong pc, out ulong result)
        {
            result = 0;
            bool known = false;
            for (int step = 0; step < 32; step++)
            {
                if (!TryFileOffset(pc, 1, out long fileOffset)) return false;
                // Fewer than ten bytes are read near the end of the slice, and each form below
                // checks that it has enough bytes.
                byte[] bytes = _file.ReadBytes(fileOffset, (int)Math.Min(10, _end - fileOffset));
                byte b0 = bytes[0];
                byte b1 = bytes.Length > 1 ? bytes[1] : (byte)0;
                byte b2 = bytes.Length > 2 ? bytes[2] : (byte)0;

                // ret succeeds only if some recognised move set the result before it.
                if (b0 == 0xc3) return known;
                // Single-byte nop, push rbp and pop rbp are skipped.
                if (b0 == 0x90 || b0 == 0x55 || b0 == 0x5d)
                {
                    pc += 1; continue;
                }
                // Two-byte nop.
                if (b0 == 0x66 && b1 == 0x90) { pc += 2; continue; }
                if (b0 == 0x48 && b1 == 0x89 && b2 == 0xe5) { pc += 3; continue; } // mov rbp,rsp
                // mov eax, imm32 zero-extends, so the upper half of the result is cleared.
                if (b0 == 0xb8 && bytes.Length >= 5)
                {
                    result = BitConverter.ToUInt32(bytes, 1);
                    known = true;
                    pc += 5; continue;
                }
                if (b0 == 0x31 && b1 == 0xc0) // xor eax,eax zero-idioms
                {
                    result = 0;
                    known = true;
                    pc += 2; continue;
                }
                // mov rax with a sign-extended imm32; for example, 0xffffffff yields
                // 0xffffffffffffffff.
                if (b0 == 0x48 && b1 == 0xc7 && b2 == 0xc0 && bytes.Length >= 7)
                {
                    result = (ulong)BitConverter.ToInt32(bytes, 3);
                    known = true;
                    pc += 7; continue;
                }
                // mov rax with a full 64-bit immediate.
                if (b0 == 0x48 && b1 == 0xb8 && bytes.Length >= 10)
                {
                    result = BitConverter.ToUInt64(bytes, 2);
                    known = true;
                    pc += 10; continue;
                }
                // The displacement of lea rax, [rip+disp32] is relative to the next instruction at
                // pc + 7; for example, pc 0x100003f20 and displacement 0x100 give 0x100004027.
                if (b0 == 0x48 && b1 == 0x8d && b2 == 0x05 && bytes.Length >= 7)
                {
                    result = (ulong)((long)pc + 7 + BitConverter.ToInt32(bytes, 3));
                    known = true;
                    pc += 7; continue;
                }
                if (b0 == 0xe9 && bytes.Length >= 5)
                {
                    // jmp rel32, relative to the following instruction.
                    pc = (ulong)((long)pc + 5 + BitConverter.ToInt32(bytes, 1)); continue;
                }
                if (b0 == 0xeb && bytes.Length >= 2)
                {
                    // jmp rel8 with a signed offset; for example, byte 0xfe jumps to itself, which
                    // the step limit ends.
                    pc = (ulong)((long)pc + 2 + unchecked((sbyte)bytes[1])); continue;
                }

                return false;
            }
            return false;
        }

        /// <summary>
        /// Decodes unsigned LEB128: 7 bits per byte, lowest group first, with the high bit meaning
        /// more bytes follow. For example, 0xe5 0x8e 0x26 gives 624485. The cursor is advanced, and
        /// hitting the end of the data returns the partial value.
        /// </summary>
        private static ulong ReadUleb(byte[] data, ref int p)
        {
            ulong result = 0;
            // Cap the shift so malformed continuation bytes cannot run it past 64 bits.
            for (int shift = 0; p < data.Length && shift < 64; shift += 7)
            {
                byte b = data[p++];
                result |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) break;
            }
            return result;
        }

        /// <summary>
        /// Segment names are 16 bytes, zero-padded but not terminated when all 16 are used.
        /// </summary>
        private static string ReadFixedString(byte[] data)
        {
            int n = Array.IndexOf(data, (byte)0);
            if (n < 0) n = data.Length;
            return Encoding.ASCII.GetString(data, 0, n);
        }

        /// <summary>
        /// Reads big-endian no matter what the host byte order is.
        /// </summary>
        private static uint ReadBigEndian(byte[] data, int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>
        /// The high 32-bit word comes first.
        /// </summary>
        private static ulong ReadBigEndian64(byte[] data, int offset)
        {
            return ((ulong)ReadBigEndian(data, offset) << 32) | ReadBigEndian(data, offset + 4);
        }

        /// <summary>
        /// Read-only mapping of the whole file with a manual reference count; the view and mapping
        /// close when the count reaches zero. Every read is range-checked against the file length
        /// and throws EndOfStreamException instead of reading past the end.
        /// </summary>
        private class MappedFile
        {
            private readonly MemoryMappedFile _map;
            private readonly MemoryMappedViewAccessor _view;
            /// <summary>
            /// Starts at 1 for the reference that Open hands to its caller.
            /// </summary>
            private int _refs = 1;

            public long Length { get; }

            private MappedFile(MemoryMappedFile map, MemoryMappedViewAccessor view, long length)
            {
                _map = map;
                _view = view;
                Length = length;
            }

            public static MappedFile Open(string path)
            {
                long length = new FileInfo(path).Length;
                // Files under eight bytes cannot hold a magic and a slice count, so no mapping is
                // made.
                if (length < 8) return null;
                var map = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
                try
                {
                    var view = map.CreateViewAccessor(0, length, MemoryMappedFileAccess.Read);
                    return new MappedFile(map, view, length);
                }
                catch
                {
                    map.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Called once for each image that keeps the mapping.
            /// </summary>
            public void AddRef() { _refs++; }

            public void Release()
            {
                // The view and mapping are disposed only when this release brings the count to
                // zero or below.
                if (--_refs > 0) return;
                _view.Dispose();
                _map.Dispose();
            }

            public byte ReadByte(long offset)
            {
                Check(offset, 1);
                return _view.ReadByte(offset);
            }

            public int ReadInt32(long offset)
            {
                Check(offset, 4);
                return _view.ReadInt32(offset);
            }

            public uint ReadUInt32(long offset)
            {
                Check(offset, 4);
                return _view.ReadUInt32(offset);
            }

            public ulong ReadUInt64(long offset)
            {
                Check(offset, 8);
                return _view.ReadUInt64(offset);
            }

            public byte[] ReadBytes(long offset, int count)
            {
                Check(offset, count);
                byte[] data = new byte[count];
                _view.ReadArray(offset, data, 0, count);
                return data;
            }

            private void Check(long offset, int count)
            {
                // Negative offsets and counts are also rejected, so a bad size read from the file
                // cannot reach the view or an array allocation.
                if (offset < 0 || count < 0 || offset + count > Length) throw new EndOfStreamException("Read past the end of the Mach-O file");
            }
        }

        /// <summary>
        /// TryFileOffset uses VmAddr, FileOff and FileSize to map addresses to file data, and the
        /// name is used to find __TEXT.
        /// </summary>
        private struct Segment
        {
            public string Name;
            public ulong VmAddr;
            public ulong VmSize;
            public ulong FileOff;
            public ulong FileSize;
        }
    }
}
