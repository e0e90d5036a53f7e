// Stand-in for the third-party zip plugin: the calls DownloadManager makes, on
// System.IO.Compression and File.SetUnixFileMode.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

public static class lzip
{
    /// <summary>
    /// FileBuffer is ignored in this stub, and the archive is always read from the zipArchive path,
    /// unlike the plugin, which reads an archive held in FileBuffer when one is given.
    /// </summary>
    public static bool validateFile(string zipArchive, byte[] FileBuffer)
    {
        try
        {
            using (var archive = ZipFile.OpenRead(zipArchive)) return archive.Entries.Count > 0;
        }
        catch { return false; }
    }

    public static int getTotalFiles(string zipArchive, byte[] FileBuffer)
    {
        using (var archive = ZipFile.OpenRead(zipArchive)) return archive.Entries.Count(e => !string.IsNullOrEmpty(e.Name));
    }

    /// <summary>Extracts into outPath, counting the files done in progress[0]; 1 on success.</summary>
    public static int decompress_File(string zipArchive, string outPath, int[] progress, byte[] FileBuffer, int[] proc, string password)
    {
        // The proc and password arguments are ignored here, so entries are never decrypted, unlike
        // the plugin, which uses password to open encrypted archives.
        using (var archive = ZipFile.OpenRead(zipArchive))
        {
            foreach (var entry in archive.Entries)
            {
                var target = Path.Combine(outPath, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (string.IsNullOrEmpty(entry.Name)) continue;
                entry.ExtractToFile(target, true);
                progress[0]++;
            }
        }
        return 1;
    }

    /// <summary>owner, group and other as "rwx"-style strings; 1 on success, -1 otherwise.</summary>
    public static int setFilePermissions(string filePath, string owner, string group, string other)
    {
        if (OperatingSystem.IsWindows() || (!File.Exists(filePath) && !Directory.Exists(filePath))) return -1;
        UnixFileMode mode = 0;
        string[] sets = { owner, group, other };
        for (int i = 0; i < 3; i++)
        {
            int shift = 6 - 3 * i;
            if (sets[i].Contains('r')) mode |= (UnixFileMode)(4 << shift);
            if (sets[i].Contains('w')) mode |= (UnixFileMode)(2 << shift);
            if (sets[i].Contains('x')) mode |= (UnixFileMode)(1 << shift);
        }
        File.SetUnixFileMode(filePath, mode);
        return 1;
    }
}
