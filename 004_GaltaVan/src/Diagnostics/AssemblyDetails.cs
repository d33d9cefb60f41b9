/*
 * Reads a Windows PE executable's headers to classify it: CPU target, 32-bit preference, GUI or
 * console subsystem, strong-name flag and .NET runtime version. FromFile drives one seekable
 * stream through the DOS header, PE signature, file header, optional header, data directories,
 * section table, CLI header and metadata root, in that order. Any check that fails returns null.
 * SectionHeader and ReadSectionHeaders build the section table, and RvaToFilePtr uses it to turn
 * the CLI header and metadata RVAs into file offsets.
 */
using System;
using System.Linq;
using System.IO;

namespace GaltaVan.Diagnostics
{
    using Util;

    /// <summary>
    /// Information about an assembly executable file.
    /// </summary>
    [System.Reflection.Obfuscation]
    class AssemblyDetails
    {
        /// <summary>
        /// Size of the file header after the PE signature, so the optional header starts 20 bytes
        /// past peHeaderStart.
        /// </summary>
        const int HeaderSize = 20;
        /// <summary>
        /// Bits of the CLI header flags word, tested together in FromFile to choose between x86 and
        /// AnyCPU with Prefer32Bit.
        /// </summary>
        const uint COMIMAGE_FLAGS_32BITREQUIRED = 2;
        const uint COMIMAGE_FLAGS_32BITPREFERRED = 131072;

        /// <summary>
        /// First set from the optional-header magic, then refined from the CLI flags for PE32
        /// images.
        /// </summary>
        public CPUVersion CPUVersion;
        public bool Prefer32Bit;
        public PESubSystem SubSystem;
        public FrameworkVersion FrameworkVersion;
        public bool StrongName;

        private const int IMAGE_SIZEOF_SHORT_NAME = 8;

        /// <summary>
        /// One 40-byte section table entry: 8 name bytes, four 4-byte fields, and 16 skipped bytes,
        /// so consecutive constructions stay aligned on entries.
        /// </summary>
        private class SectionHeader
        {
            internal uint virtualAddress;
            internal uint pointerToRawData;
            internal uint size;

            internal SectionHeader(BinaryReader r)
            {
                Stream s = r.BaseStream;
                s.Seek(IMAGE_SIZEOF_SHORT_NAME, SeekOrigin.Current);
                uint virtualSize = r.ReadUInt32();
                virtualAddress = r.ReadUInt32();
                uint sizeOfRawData = r.ReadUInt32();
                pointerToRawData = r.ReadUInt32();
                // Skips the rest of the entry so the reader sits at the start of the next header.
                s.Seek(0x10, SeekOrigin.Current);

                // A zero virtual size falls back to the raw data size, giving RvaToFilePtr a
                // usable range.
                if (virtualSize != 0)
                    size = virtualSize;
                else
                    size = sizeOfRawData;
            }
        }

        /// <summary>
        /// Factory method for creating a AssemblyDetails object from an executable file.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="allowNative">A native code assembly (Win32 executable) will be returned, instead of a managed assembly.</param>
        public static AssemblyDetails FromFile( string file, bool allowNative )
        {
            AssemblyDetails asmDetails = new AssemblyDetails();
            asmDetails.FrameworkVersion = FrameworkVersion.Unknown;

            // The stream is owned by the reader, so the using block closes the file on every
            // return inside it.
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            using (BinaryReader reader = new BinaryReader(fs))
            {
                byte[] magic = reader.ReadBytes(2);
                if (magic[0] != 0x4d || magic[1] != 0x5a) // "MZ"
                    return null;

                // Offset 0x3c of the DOS header holds the file offset of the PE signature.
                fs.Seek(0x3c, SeekOrigin.Begin);
                uint peHeaderAddress = reader.ReadUInt32();
                fs.Seek(peHeaderAddress, SeekOrigin.Begin);

                magic = reader.ReadBytes(4);
                if (magic[0] != 0x50 || magic[1] != 0x45 || magic[2] != 0 || magic[3] != 0) // "PE\0\0"
                    return null;

                // Start of PE Header
                uint peHeaderStart = peHeaderAddress + 4;

                // Only i386 and AMD64 machine values are accepted.
                ushort rawArch = reader.ReadUInt16();
                switch (rawArch)
                {
                    case 0x014c: // Intel i386
                    case 0x8664: // AMD64
                        break;

                    default:
                        return null;
                }

                ushort nSections = reader.ReadUInt16();

                // Field at offset 16 of the file header is the optional header size, used later to
                // find the section table.
                fs.Seek(peHeaderStart + 16, SeekOrigin.Begin);
                ushort sizeOfOptHeader = reader.ReadUInt16();
                // optional header size

                uint optHeaderStart = peHeaderStart + HeaderSize;
                fs.Seek(optHeaderStart, SeekOrigin.Begin);
                ushort rawMagic = reader.ReadUInt16();
                switch (rawMagic)
                {
                    case 0x010b: // PE32
                        asmDetails.CPUVersion = CPUVersion.AnyCPU;
                        break;

                    case 0x020b: // PE32+
                        asmDetails.CPUVersion = CPUVersion.x64;
                        break;

                    default:
                        return null;
                }

                // Skipping 30 bytes after the magic, reading two 4-byte values and skipping 28
                // more lands on offset 68 of the optional header, where Subsystem sits in both
                // PE32 and PE32+.
                fs.Seek(0x1e, SeekOrigin.Current);
                // more fields (we only want subsystem)

                uint  baseOfCode = reader.ReadUInt32();
                uint baseOfData = reader.ReadUInt32();
                fs.Seek(28, SeekOrigin.Current);
                
                ushort subsys = reader.ReadUInt16();
                switch (subsys)
                {
                    case 2: // IMAGE_SUBSYSTEM_WINDOWS_GUI
                        asmDetails.SubSystem = PESubSystem.Gui;
                        break;
                    case 3:// IMAGE_SUBSYSTEM_WINDOWS_CUI
                        asmDetails.SubSystem = PESubSystem.Console;
                        break;
                    default:
                        return null;
                }

                // PE32+ has 8-byte stack and heap size fields, so its count field is 16 bytes
                // further: offset 92 versus 108.
                fs.Seek((rawMagic == 0x10b ? 0x16 : 0x26), SeekOrigin.Current); // 22 or 38 bytes
                uint nRvaEntries = reader.ReadUInt32();
                if (nRvaEntries != 16)
                    return null;

                // Skips 14 directory entries of 8 bytes each to land on the 15th, whose first word
                // is the CLI header RVA.
                fs.Seek(8 * 14, SeekOrigin.Current); // RVAs before CLI header RVA
                uint rvaClrHeader = reader.ReadUInt32();

                // A zero CLI header RVA means a native image; a PE32 native image is reported as
                // x86.
                if (rvaClrHeader == 0)
                {
                    if (allowNative)
                    {
                        if (asmDetails.CPUVersion == CPUVersion.AnyCPU)
                            asmDetails.CPUVersion = CPUVersion.x86;
                        return asmDetails;
                    }
                    else
                        return null;
                }

                // The section table follows the optional header at its declared size, not at the
                // reader's current position.
                fs.Seek(optHeaderStart + sizeOfOptHeader, SeekOrigin.Begin);

                SectionHeader[] sectionHeaders = ReadSectionHeaders(reader, nSections);
                uint clrHeaderAddress = RvaToFilePtr(rvaClrHeader, sectionHeaders);

                // Skips the 4-byte header size to read the runtime version, which must be 2.5 for
                // a managed image.
                fs.Seek(clrHeaderAddress + 4, SeekOrigin.Begin);
                ushort majorVersion = reader.ReadUInt16();
                ushort minorVersion = reader.ReadUInt16();

                if ((majorVersion != 2) || (minorVersion != 5))
                {
                    // Unmanaged executable.
                    if (allowNative)
                        return asmDetails;
                    else
                        return null;
                }

                uint metadataRva = reader.ReadUInt32();
                fs.Seek(4, SeekOrigin.Current); // metadata size

                uint flags = reader.ReadUInt32();

                // Only PE32 images are refined; PE32+ stays x64. Example: flags 0x20002 sets both
                // bits, giving AnyCPU with Prefer32Bit; flags 0x2 gives x86.
                if (asmDetails.CPUVersion == CPUVersion.AnyCPU)
                {
                    // CPU version not calculated from Machine value
                    if ((flags & COMIMAGE_FLAGS_32BITREQUIRED) != 0)
                    {
                        if ((flags & COMIMAGE_FLAGS_32BITPREFERRED) != 0)
                        {
                            asmDetails.CPUVersion = CPUVersion.AnyCPU;
                            asmDetails.Prefer32Bit = true;
                        }
                        else
                            asmDetails.CPUVersion = CPUVersion.x86;
                    }
                    else
                        asmDetails.CPUVersion = CPUVersion.AnyCPU;
                }
                asmDetails.StrongName = (flags & 0x08) == 8;

                // The version string length follows the 4-byte signature, two 2-byte version
                // numbers and 4 reserved bytes, 12 bytes in all.
                fs.Seek(RvaToFilePtr(metadataRva, sectionHeaders) + 12, SeekOrigin.Begin);
                int runtimeVersionLength = reader.ReadInt32();

                char[] runtimeVersion = reader.ReadChars(runtimeVersionLength);
                asmDetails.FrameworkVersion = FrameworkVersion.Unknown;
                // The leading 'v' is dropped and the string ends at the first null. Example:
                // "v4.0.30319" padded with nulls parses to 4.0.30319, which is at least 4.0 but
                // below 4.5, giving Net4_0.
                if (runtimeVersionLength > 1 && char.ToUpperInvariant(runtimeVersion[0]) == 'V')
                {
                    int runtimeVersionStringLength = 0;
                    for (int i = 1; i < runtimeVersion.Length; ++i)
                    {
                        if (runtimeVersion[i] == '\0')
                            break;
                        else
                            ++runtimeVersionStringLength;
                    }

                    // A version that won't parse leaves FrameworkVersion as Unknown instead of
                    // failing the whole read.
                    try
                    {
                        Version ver = new Version(new string(runtimeVersion, 1, runtimeVersionStringLength));

                        if (ver >= new Version(4, 5))
                            asmDetails.FrameworkVersion = FrameworkVersion.Net4_5;
                        else if (ver >= new Version(4, 0))
                            asmDetails.FrameworkVersion = FrameworkVersion.Net4_0;
                        else if (ver >= new Version(2, 0))
                            asmDetails.FrameworkVersion = FrameworkVersion.Net2_0;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return asmDetails;
        }

        /// <summary>
        /// Finds the section whose virtual range holds the RVA and rebases it onto that section's
        /// raw data. Example: RVA 0x2050 in a section at 0x2000 with raw data at 0x400 gives 0x450.
        /// An RVA in no section gives 0.
        /// </summary>
        private static uint RvaToFilePtr(uint rva, SectionHeader[] sectionHeaders)
        {
            foreach (SectionHeader sh in sectionHeaders)
            {
                // Calculate the effective size of the section.
                uint size = sh.size;

                if ((rva >= sh.virtualAddress) &&
                    (rva < (sh.virtualAddress + size)))
                {
                    return (rva - sh.virtualAddress) + sh.pointerToRawData;
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads nSections entries back to back from the reader's current position, which must be
        /// the start of the section table.
        /// </summary>
        private static SectionHeader[] ReadSectionHeaders(BinaryReader r, int nSections)
        {
            SectionHeader[] sectionHeaders = new SectionHeader[nSections];
            for (int i = 0; i < nSections; ++i )
                sectionHeaders[i] = new SectionHeader(r);
            return sectionHeaders;
        }
    }
}
