namespace MemClean.Tests;

/// <summary>A fresh folder under the system temp folder, deleted with its content on dispose.</summary>
internal sealed class TempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("memclean-tests-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
