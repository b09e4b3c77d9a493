/*
 * Finds and removes stale bundle cache folders, each a direct child of a root under the temp
 * directory. ResolveCurrentProcessActiveFolderName works out which child folder the running
 * process loads from, and PreviewOldFolders and DeleteOldFolders both skip that folder by a
 * case-insensitive name match. The preview sums file sizes without changing anything. The delete
 * pass removes files one by one, then prunes empty directories from the deepest up. Every path
 * comparison goes through full paths with a trailing separator, so a sibling such as "MemCleanX"
 * never matches the root "MemClean".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MemClean.Core;

public sealed record BundleCacheFolderInfo(
    string FolderName,
    string FullPath,
    long SizeBytes,
    int FileCount);

public sealed record BundleCachePreview(
    string RootDirectory,
    string ActiveFolderName,
    IReadOnlyList<BundleCacheFolderInfo> RemovableFolders,
    int RemovableFolderCount,
    long TotalRemovableBytes);

public sealed record BundleCacheCleanResult(
    int DeletedFolderCount,
    long FreedBytes,
    int SkippedLockedCount);

public static class BundleCacheCleaner
{
    /// <summary>
    /// Default root is the .net/MemClean folder under the current user's temp path.
    /// </summary>
    public static string ResolveDefaultRootDirectory() =>
        Path.Combine(
            Path.GetTempPath(),
            ".net",
            "MemClean");

    /// <summary>
    /// 현재 프로세스가 사용 중인 번들 폴더 이름을 찾는다. 실패 시 <c>null</c> (폴더 목록에서 제외하지 않음).
    /// </summary>
    public static string? ResolveCurrentProcessActiveFolderName(string rootDirectory)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            return null;

        string rootNorm = NormalizeDirWithTrailingSep(rootDirectory);

        // The runtime property lists native library probe directories joined by the path
        // separator, and the first one inside the root names the active folder.
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string nativeSearch
            && !string.IsNullOrWhiteSpace(nativeSearch))
        {
            foreach (string part in nativeSearch.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                if (TryExtractImmediateChildName(rootNorm, part) is { Length: > 0 } fromPart)
                    return fromPart;
            }
        }

        // When the search directories give no answer, the file paths of loaded modules are checked
        // the same way; any failure while reading them falls through to null.
        try
        {
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            foreach (System.Diagnostics.ProcessModule module in self.Modules)
            {
                string fileName = module.FileName;
                if (string.IsNullOrEmpty(fileName))
                    continue;
                if (TryExtractImmediateChildName(rootNorm, fileName) is { Length: > 0 } fromMod)
                    return fromMod;
            }
        }
        catch
        {
            // Modules 접근 불가 등 — 위 경로에만 의존
        }

        return null;
    }

    public static BundleCachePreview PreviewOldFolders(string rootDirectory, string? activeFolderPathOrName)
    {
        // Resolved before the root check so an empty preview still reports the active name it
        // would have skipped.
        string? activeName = NormalizeActiveFolderName(rootDirectory, activeFolderPathOrName);

        if (string.IsNullOrWhiteSpace(rootDirectory) || !Directory.Exists(rootDirectory))
        {
            return new BundleCachePreview(
                rootDirectory ?? string.Empty,
                activeName,
                Array.Empty<BundleCacheFolderInfo>(),
                0,
                0L);
        }

        var list = new List<BundleCacheFolderInfo>();
        long total = 0;

        foreach (string dir in Directory.EnumerateDirectories(rootDirectory))
        {
            string name = Path.GetFileName(dir);
            if (!string.IsNullOrEmpty(activeName)
                && string.Equals(name, activeName, StringComparison.OrdinalIgnoreCase))
                continue;

            long size = 0;
            int files = 0;
            // Unreadable files are left out of the totals; if listing throws partway, the folder
            // is still listed with the counts gathered so far.
            try
            {
                foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        size += new FileInfo(f).Length;
                        files++;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            list.Add(new BundleCacheFolderInfo(name, dir, size, files));
            total += size;
        }

        // RootDirectory is the full path here, but the raw input (or empty for null) when the root
        // is missing.
        return new BundleCachePreview(
            Path.GetFullPath(rootDirectory),
            activeName,
            list,
            list.Count,
            total);
    }

    public static BundleCacheCleanResult DeleteOldFolders(string rootDirectory, string? activeFolderPathOrName)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory) || !Directory.Exists(rootDirectory))
            return new BundleCacheCleanResult(0, 0L, 0);

        string? activeName = NormalizeActiveFolderName(rootDirectory, activeFolderPathOrName);
        int deleted = 0;
        long freed = 0;
        int locked = 0;

        foreach (string dir in Directory.EnumerateDirectories(rootDirectory))
        {
            string name = Path.GetFileName(dir);
            if (!string.IsNullOrEmpty(activeName)
                && string.Equals(name, activeName, StringComparison.OrdinalIgnoreCase))
                continue;

            // enumerate first, then delete.
            bool anyLocked = false;
            // All files are collected into a list before any deletion, so removals don't disturb
            // the enumeration.
            List<string> files;
            try
            {
                files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList();
            }
            catch
            {
                // A folder that can't be listed counts as one skipped item, while below each
                // failed file counts separately, so SkippedLockedCount mixes both units.
                locked++;
                continue;
            }

            foreach (string file in files)
            {
                try
                {
                    var fi = new FileInfo(file);
                    // Length is read before deletion because it can't be read afterwards; a file
                    // already gone adds 0.
                    long fileLength = fi.Exists ? fi.Length : 0L;
                    // File.Delete throws UnauthorizedAccessException on read-only files, so the
                    // flag is cleared first.
                    if (fi.Exists && (fi.Attributes & FileAttributes.ReadOnly) != 0)
                        fi.Attributes &= ~FileAttributes.ReadOnly;
                    File.Delete(file);
                    freed += fileLength;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    locked++;
                    anyLocked = true;
                }
            }

            try
            {
                // Longer paths come first, so each child directory is tried before its parent, and
                // parents can become empty in the same pass.
                foreach (string subDir in Directory
                             .EnumerateDirectories(dir, "*", SearchOption.AllDirectories)
                             .OrderByDescending(d => d.Length)
                             .ToList())
                    TryDeleteDirectoryIfEmpty(subDir);

                // A folder counts as deleted only if no file in it failed and it ended up empty.
                if (!anyLocked && TryDeleteDirectoryIfEmpty(dir))
                    deleted++;
            }
            catch
            {
            }
        }

        return new BundleCacheCleanResult(deleted, freed, locked);
    }

    private static bool TryDeleteDirectoryIfEmpty(string dirPath)
    {
        try
        {
            if (!Directory.Exists(dirPath))
                return false;

            // Checks for any remaining entry; with recursive set to false, Delete also refuses a
            // folder that refilled in the meantime, and that exception returns false.
            bool empty = !Directory.EnumerateFileSystemEntries(dirPath).Any();
            if (!empty)
                return false;

            Directory.Delete(dirPath, recursive: false);
            return true;
        }
        catch
        {
        }

        return false;
    }

    private static string? NormalizeActiveFolderName(string rootDirectory, string? activeFolderPathOrName)
    {
        if (string.IsNullOrWhiteSpace(activeFolderPathOrName))
            return null;

        // Trailing separators are stripped so "C:\x\abc\" yields "abc" rather than an empty file
        // name.
        string trimmed = activeFolderPathOrName.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrEmpty(trimmed))
            return null;

        // A rooted path inside the root gives its first segment below the root, e.g.
        // root\abc\lib\x.dll gives "abc".
        if (!string.IsNullOrWhiteSpace(rootDirectory) && Path.IsPathRooted(trimmed))
        {
            string rootNorm = NormalizeDirWithTrailingSep(rootDirectory);
            if (TryExtractImmediateChildName(rootNorm, trimmed) is { Length: > 0 } underRoot)
                return underRoot;
        }

        // A bare name passes through unchanged; a rooted path outside the root gives its last
        // segment.
        return Path.GetFileName(trimmed);
    }

    private static string NormalizeDirWithTrailingSep(string dir)
    {
        string full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return full + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// candidatePath가 fullRootWithSep(끝에 슬래시) 바로 아래 한 단계 폴더면 그 이름을 반환.
    /// </summary>
    private static string? TryExtractImmediateChildName(string fullRootWithSep, string candidatePath)
    {
        try
        {
            string fullPath = Path.GetFullPath(candidatePath);
            // Root "C:\t\MemClean\" and candidate "C:\t\MemClean\abc\x.dll" leave rest
            // "abc\x.dll", so the result is "abc"; the root itself without a trailing separator
            // fails this test and yields null.
            if (!fullPath.StartsWith(fullRootWithSep, StringComparison.OrdinalIgnoreCase))
                return null;

            string rest = fullPath[fullRootWithSep.Length..];
            int sep = rest.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            string folder = sep >= 0 ? rest[..sep] : rest;
            return string.IsNullOrWhiteSpace(folder) ? null : folder;
        }
        catch
        {
            // Invalid path characters or other GetFullPath errors mean no match.
            return null;
        }
    }
}
