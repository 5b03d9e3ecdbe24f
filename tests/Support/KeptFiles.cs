/*
 * Keeps what the tests found under the common application data folder (/usr/share/QuateTo on
 * Linux), so each test starts without those files, and puts it back when disposed: files that were
 * there get their old bytes, files that were not are deleted, and folders the tests made go again
 * when empty.
 */
using Xunit;

namespace Bratedex.LabelStudio.Tests;

/// <summary>
/// The tests that touch the shared data folder run one at a time in this collection.
/// </summary>
[CollectionDefinition("AppData")]
public class AppDataCollection;

sealed class KeptFiles : IDisposable
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuateTo");

    private readonly Dictionary<string, byte[]?> _found = [];
    private readonly List<string> _newFolders;

    /// <summary>Remembers each file's bytes, or that it was missing, then deletes it.</summary>
    public KeptFiles(params string[] paths)
    {
        _newFolders = paths.Select(p => Path.GetDirectoryName(p)!).Append(Folder).Distinct().Where(d => !Directory.Exists(d)).ToList();
        foreach (var path in paths)
        {
            _found[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            if (_found[path] is not null) File.Delete(path);
        }
    }

    public void Dispose()
    {
        foreach (var (path, bytes) in _found)
            if (bytes is not null) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllBytes(path, bytes); }
            else if (File.Exists(path)) File.Delete(path);
        foreach (var dir in _newFolders)
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
    }
}
