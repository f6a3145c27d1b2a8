using System.Text;

namespace PrivoTix.Launcher.Services;

/// <summary>
/// Writes Shell Link (.lnk) files itself, following MS-SHLLINK, so no COM is needed and it runs under Mono too.
/// </summary>
internal static class Shortcuts
{
    private const int HasLinkInfo = 0x02, HasName = 0x04, HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;
    private static readonly Guid ShellLinkClsid = new("00021401-0000-0000-C000-000000000046");

    public static string Create(string lnkPath, string target, string? arguments, string description)
    {
        string workingDir = Path.GetDirectoryName(target) ?? "";
        int flags = HasLinkInfo | HasName | HasWorkingDir | IsUnicode | (string.IsNullOrEmpty(arguments) ? 0 : HasArguments);
        bool isFolder = Directory.Exists(target);

        using var data = new MemoryStream();
        using (var w = new BinaryWriter(data))
        {
            // ShellLinkHeader: 76 bytes.
            w.Write(0x4C);
            w.Write(ShellLinkClsid.ToByteArray());
            w.Write(flags);
            w.Write(isFolder ? 0x10 : 0x20);                  // FILE_ATTRIBUTE_DIRECTORY or _ARCHIVE
            long now = DateTime.UtcNow.ToFileTimeUtc();
            w.Write(now); w.Write(now); w.Write(now);          // creation, access and write times
            w.Write(File.Exists(target) ? (int)new FileInfo(target).Length : 0);
            w.Write(0);                                        // icon index
            w.Write(1);                                        // SW_SHOWNORMAL
            w.Write((short)0); w.Write((short)0); w.Write(0); w.Write(0);   // hot key, reserved

            // LinkInfo: a fixed volume with no label, and the target as its local base path.
            byte[] basePath = Encoding.Default.GetBytes(target + "\0");
            const int headerSize = 0x1C, volumeIdSize = 0x11;
            int size = headerSize + volumeIdSize + basePath.Length + 1;
            w.Write(size);
            w.Write(headerSize);
            w.Write(0x01);                                     // VolumeIDAndLocalBasePath
            w.Write(headerSize);                               // VolumeID offset
            w.Write(headerSize + volumeIdSize);                // LocalBasePath offset
            w.Write(0);                                        // no network location
            w.Write(size - 1);                                 // CommonPathSuffix offset
            w.Write(volumeIdSize); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);   // DRIVE_FIXED, serial, label offset, ""
            w.Write(basePath);
            w.Write((byte)0);                                  // empty CommonPathSuffix

            // StringData, in the order the format fixes.
            WriteString(w, description);
            WriteString(w, workingDir);
            if (!string.IsNullOrEmpty(arguments)) WriteString(w, arguments!);
            w.Write(0);                                        // TerminalBlock
        }
        Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);
        File.WriteAllBytes(lnkPath, data.ToArray());
        return lnkPath;
    }

    public static void TryDelete(string lnkPath)
    {
        try { if (File.Exists(lnkPath)) File.Delete(lnkPath); }
        catch (Exception ex) { Log.Warn("Shortcut not removed: " + lnkPath + ": " + ex.Message); }
    }

    private static void WriteString(BinaryWriter w, string text)
    {
        w.Write((ushort)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
