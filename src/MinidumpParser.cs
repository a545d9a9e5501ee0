/*
 * Reads crash dump files with a BinaryReader to extract the stop code, its parameters, the time,
 * the OS build and, for MDMP-format files, the module containing the exception address. Parse
 * first checks for the kernel dump header and reads fixed offsets. Otherwise it walks the minidump
 * stream directory and hands the module-list, exception and system-info streams to helpers that
 * reposition the shared FileStream. FindDumps lists candidate files newest first. Parse records
 * failures in DumpInfo.ParseError instead of throwing them.
 */
using System.IO;
using System.Text;

namespace DiagPC;

public class DumpInfo
{
    public string FilePath { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public bool Parsed { get; set; }
    public string? ParseError { get; set; }

    public uint BugCheckCode { get; set; }
    /// <summary>
    /// Prints as eight uppercase hex digits, so code 0x50 shows as 0x00000050.
    /// </summary>
    public string BugCheckHex => $"0x{BugCheckCode:X8}";
    /// <summary>
    /// Holds four values from the kernel dump header, or up to 15 from the exception stream.
    /// </summary>
    public ulong[] BugCheckParameters { get; set; } = Array.Empty<ulong>();

    public ulong ExceptionAddress { get; set; }
    public string? FaultingModule { get; set; }
    /// <summary>
    /// Set by ReadException when FaultingModule matches one of the core module names listed there.
    /// </summary>
    public bool FaultInKernelCore { get; set; }

    public int ModuleCount { get; set; }
    public string? OsVersion { get; set; }
}

/// <summary>Parser manual de minidump via System.IO.BinaryReader.</summary>
public static class MinidumpParser
{
    private const uint MDMP_SIGNATURE = 0x504D444D; // "MDMP"
    private const uint PAGE_SIGNATURE = 0x45474150; // "PAGE" — dump de kernel (Minidump\*.dmp, MEMORY.DMP)
    private const uint DU64_SIGNATURE = 0x34365544; // "DU64" — cabeçalho DUMP_HEADER64
    private const int STREAM_MODULE_LIST = 4;
    private const int STREAM_EXCEPTION = 6;
    private const int STREAM_SYSTEM_INFO = 7;

    public static DumpInfo Parse(string path)
    {
        // The file's write time is a fallback; both header paths overwrite it with the time stored
        // in the dump.
        var info = new DumpInfo { FilePath = path, Timestamp = File.GetLastWriteTime(path) };

        try
        {
            // FileShare.ReadWrite lets the file open even while another process holds it open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var br = new BinaryReader(fs);

            // Header
            uint signature = br.ReadUInt32();
            // The second read happens only when the first signature matched. A PAGE file without
            // DU64 then fails the MDMP check below.
            if (signature == PAGE_SIGNATURE && br.ReadUInt32() == DU64_SIGNATURE)
            {
                // O Windows grava a tela azul com o cabeçalho de dump de kernel: build em 0x0C,
                // código em 0x38, os 4 parâmetros em 0x40 e a hora (FILETIME) em 0xFA8.
                fs.Position = 0x0C;
                info.OsVersion = $"Windows build {br.ReadUInt32()}";
                fs.Position = 0x38;
                info.BugCheckCode = br.ReadUInt32();
                fs.Position = 0x40;
                info.BugCheckParameters = new[] { br.ReadUInt64(), br.ReadUInt64(), br.ReadUInt64(), br.ReadUInt64() };
                fs.Position = 0xFA8;
                info.Timestamp = DateTime.FromFileTime(br.ReadInt64());
                info.Parsed = true;
                return info;
            }
            if (signature != MDMP_SIGNATURE)
            {
                info.ParseError = "Arquivo não é um minidump válido.";
                return info;
            }

            // MINIDUMP_HEADER offsets: stream count at 8, directory RVA at 12, TimeDateStamp at 20
            // in Unix seconds.
            fs.Position = 8; // skip Signature+Version
            uint streamCount = br.ReadUInt32();
            uint streamDirRva = br.ReadUInt32();

            fs.Position = 20; // Timestamp field
            uint tsRaw = br.ReadUInt32();
            info.Timestamp = DateTimeOffset.FromUnixTimeSeconds(tsRaw).LocalDateTime;

            // Stream directory
            var dirs = new List<(int type, uint size, uint rva)>();
            fs.Position = streamDirRva;
            for (int i = 0; i < streamCount; i++)
            {
                int type = br.ReadInt32();
                uint size = br.ReadUInt32();
                uint rva = br.ReadUInt32();
                dirs.Add((type, size, rva));
            }

            // Parse streams
            var modules = ReadModules(fs, br, dirs);
            info.ModuleCount = modules.Count;

            // Modules are read first so the exception address can be matched against their ranges.
            ReadException(fs, br, dirs, info, modules);
            ReadSystemInfo(fs, br, dirs, info);

            info.Parsed = true;
        }
        catch (UnauthorizedAccessException)
        {
            info.ParseError = "Acesso negado. Execute como Administrador.";
        }
        catch (Exception ex)
        {
            info.ParseError = ex.Message;
        }

        return info;
    }

    private static List<Module> ReadModules(FileStream fs, BinaryReader br, List<(int type, uint size, uint rva)> dirs)
    {
        var result = new List<Module>();
        var dir = dirs.FirstOrDefault(d => d.type == STREAM_MODULE_LIST);
        // FirstOrDefault yields the (0, 0, 0) tuple when no entry has this type, and that is
        // treated as an absent stream.
        if (dir == default) return result;

        fs.Position = dir.rva;
        uint count = br.ReadUInt32();
        // The loop stops at 20,000 entries, which bounds it when the count field is corrupt.
        for (int i = 0; i < count && i < 20_000; i++)
        {
            ulong baseAddr = br.ReadUInt64();
            uint size = br.ReadUInt32();
            fs.Position += 8; // CheckSum + TimeDateStamp
            uint nameRva = br.ReadUInt32();

            // MINIDUMP_MODULE tem 108 bytes; os primeiros 24 já foram lidos.
            const int MINIDUMP_MODULE_SIZE = 108;
            long recordEnd = fs.Position + (MINIDUMP_MODULE_SIZE - 24);

            // ReadMinidumpString seeks to the name, so the saved record end is restored afterwards
            // to reach the next 108-byte entry.
            string name = ReadMinidumpString(fs, br, nameRva);
            result.Add(new Module(baseAddr, size, name));

            fs.Position = recordEnd;
        }
        return result;
    }

    private static void ReadException(FileStream fs, BinaryReader br, List<(int type, uint size, uint rva)> dirs, DumpInfo info, List<Module> modules)
    {
        var dir = dirs.FirstOrDefault(d => d.type == STREAM_EXCEPTION);
        if (dir == default) return;

        fs.Position = dir.rva + 8; // skip ThreadId + Alignment
        // The exception code goes into BugCheckCode, so both dump kinds report their stop code
        // through the same property.
        info.BugCheckCode = br.ReadUInt32(); // ExceptionCode
        fs.Position += 12; // ExceptionFlags + ExceptionRecord(8)
        info.ExceptionAddress = br.ReadUInt64();
        // The count is clamped to 15, the length of the parameter array in MINIDUMP_EXCEPTION, so
        // a bad value cannot drive longer reads.
        uint paramCount = Math.Min(br.ReadUInt32(), 15);
        fs.Position += 4; // pad
        var parms = new ulong[paramCount];
        for (int i = 0; i < paramCount; i++)
            parms[i] = br.ReadUInt64();
        info.BugCheckParameters = parms;

        // Identifica módulo da exceção
        var module = modules.FirstOrDefault(m =>
            info.ExceptionAddress >= m.BaseAddr && info.ExceptionAddress < m.BaseAddr + m.Size);

        // Matching is half-open, base <= address < base + size: base 0x1000 with size 0x200
        // contains 0x11FF but not 0x1200. Stored names can be full paths, so only the file name is
        // kept, and it is lowercased before comparison.
        if (module != null)
        {
            info.FaultingModule = Path.GetFileName(module.Name);
            var name = info.FaultingModule.ToLowerInvariant();
            info.FaultInKernelCore = name is "ntoskrnl.exe" or "ntkrnlmp.exe" or "ntkrnlpa.exe"
                or "hal.dll" or "halmacpi.dll" or "kdcom.dll";
        }
    }

    private static void ReadSystemInfo(FileStream fs, BinaryReader br, List<(int type, uint size, uint rva)> dirs, DumpInfo info)
    {
        var dir = dirs.FirstOrDefault(d => d.type == STREAM_SYSTEM_INFO);
        if (dir == default) return;

        // Skips processor architecture, level, revision, count and product type (8 bytes in total)
        // to reach the major, minor and build numbers.
        fs.Position = dir.rva + 8;
        uint major = br.ReadUInt32();
        uint minor = br.ReadUInt32();
        uint build = br.ReadUInt32();
        info.OsVersion = $"Windows {major}.{minor}.{build}";
    }

    private static string ReadMinidumpString(FileStream fs, BinaryReader br, uint rva)
    {
        // An RVA of 0 or one past the end of the file means there is no string.
        if (rva == 0 || rva >= fs.Length) return "";
        fs.Position = rva;
        // MINIDUMP_STRING starts with its length in bytes, not characters, followed by UTF-16
        // text. Lengths above 4096 are rejected, and the read stops at end of file.
        uint len = br.ReadUInt32();
        if (len == 0 || len > 4096) return "";
        var bytes = br.ReadBytes((int)Math.Min(len, fs.Length - fs.Position));
        return Encoding.Unicode.GetString(bytes);
    }

    // -- helpers de localização de arquivos --

    public static List<string> FindDumps()
    {
        var paths = new List<string>();
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        try
        {
            // Each location has its own try, so an error on one still returns the other.
            var mini = Path.Combine(winDir, "Minidump");
            if (Directory.Exists(mini))
                paths.AddRange(Directory.GetFiles(mini, "*.dmp"));
        }
        catch { }

        try
        {
            var full = Path.Combine(winDir, "MEMORY.DMP");
            if (File.Exists(full))
                paths.Add(full);
        }
        catch { }

        // Sorted by last write time, newest first.
        return paths.OrderByDescending(File.GetLastWriteTime).ToList();
    }

    /// <summary>
    /// Name is the module path as stored in the dump.
    /// </summary>
    private record Module(ulong BaseAddr, uint Size, string Name);
}
