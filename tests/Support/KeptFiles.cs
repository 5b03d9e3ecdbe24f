/*
 * Keeps what the tests found under the common application data folder (/usr/share/QuateTo on
 * Linux), so each test starts without those files, and puts it back when disposed: files that were
 * there get their old bytes, files that were not are deleted, and the folder goes again if the tests
 * made it.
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

    private readonly bool _folderFound = Directory.Exists(Folder);
    private readonly Dictionary<string, byte[]?> _found = [];

    /// <summary>Remembers each file's bytes, or that it was missing, then deletes it.</summary>
    public KeptFiles(params string[] paths)
    {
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
        if (!_folderFound && Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
    }
}
