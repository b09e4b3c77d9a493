/*
 * Builds a cache folder with one active and two old subfolders, and checks that both preview and
 * delete spare the folder that holds the active path.
 */
using MemClean.Core;

namespace MemClean.Tests;

public sealed class BundleCacheCleanerTests
{
    [Fact]
    public void PreviewAndDelete_LeaveTheActiveFolder()
    {
        using var root = new TempDirectory();
        WriteFile(root.Path, "active", "app.dll", 10);
        WriteFile(root.Path, "old1", "a.dll", 100);
        WriteFile(root.Path, Path.Combine("old1", "runtimes"), "b.dll", 20);
        // The read-only file in old2 is still removed, since the result shows no failures.
        var readOnly = WriteFile(root.Path, "old2", "c.dll", 5);
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        // This path differs in case from the folder on disk, so matching the active folder ignores
        // case.
        var activePath = Path.Combine(root.Path, "ACTIVE", "app.dll");

        var preview = BundleCacheCleaner.PreviewOldFolders(root.Path, activePath);
        var result = BundleCacheCleaner.DeleteOldFolders(root.Path, activePath);

        Assert.Equal("ACTIVE", preview.ActiveFolderName);
        Assert.Equal(["old1", "old2"], preview.RemovableFolders.Select(f => f.FolderName).Order());
        // old1 holds 100 bytes plus 20 in a nested folder and old2 holds 5, so 125 in all.
        Assert.Equal((2, 125L), (preview.RemovableFolderCount, preview.TotalRemovableBytes));
        Assert.Equal(new BundleCacheCleanResult(2, 125, 0), result);
        Assert.Equal(["active"], Directory.GetDirectories(root.Path).Select(Path.GetFileName));
        // Only the active folder is left, so nothing remains to remove.
        Assert.Equal(0, BundleCacheCleaner.PreviewOldFolders(root.Path, "active").RemovableFolderCount);
    }

    private static string WriteFile(string root, string folder, string name, int size)
    {
        var dir = Directory.CreateDirectory(Path.Combine(root, folder)).FullName;
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }
}
