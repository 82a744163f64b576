// Stand-ins for MAUI's Windows Preferences and FileSystem, which throw on plain net10.0.
// Preferences are kept in one JSON file so that settings survive a restart; the folders live
// under the host's data folder.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;

namespace ZentaVia.Host;

public sealed class JsonFilePreferences(string path) : IPreferences
{
    private readonly object _lock = new();

    public bool ContainsKey(string key, string? sharedName = null) => Read().ContainsKey(Key(key, sharedName));

    public void Remove(string key, string? sharedName = null) => Update(values => values.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName = null) => Update(values =>
    {
        foreach (var key in values.Select(pair => pair.Key).Where(key => key.StartsWith(Key("", sharedName), StringComparison.Ordinal)).ToList())
        {
            values.Remove(key);
        }
    });

    /// <summary>
    /// Any type System.Text.Json can serialize is stored here, while MAUI's Preferences accepts
    /// only simple types such as string, numbers, bool and DateTime and throws
    /// NotSupportedException for others.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null) =>
        Update(values => values[Key(key, sharedName)] = JsonSerializer.SerializeToNode(value));

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        Read()[Key(key, sharedName)] is { } value ? value.Deserialize<T>() ?? defaultValue : defaultValue;

    private static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

    private JsonObject Read()
    {
        lock (_lock)
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? [] : [];
        }
    }

    private void Update(Action<JsonObject> change)
    {
        lock (_lock)
        {
            var values = Read();
            change(values);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

public sealed class HostFileSystem(string folder) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(folder, "cache")).FullName;

    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}
