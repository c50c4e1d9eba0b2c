// Stand-in for the Avalonia.Preferences package, which no registry here serves: only the members
// LinLab 3 calls (GlobalPreferences.cs).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Avalonia.Preferences;

/// <summary>
/// Key/value preferences kept in a JSON file,
/// ApplicationData/&lt;name or "Avalonia.Preferences"&gt;/preferences.json, so they survive a restart.
/// Every Set and Clear writes the file at once.
/// </summary>
public class Preferences
{
    private const string DefaultName = "Avalonia.Preferences";

    private readonly object _Lock = new();
    private readonly string _FilePath;
    private readonly JsonObject _Values;

    public Preferences(string? name = null)
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            string.IsNullOrWhiteSpace(name) ? DefaultName : name);
        _FilePath = Path.Combine(folder, "preferences.json");
        _Values = Load(_FilePath);
    }

    /// <summary>A key that holds null counts as absent.</summary>
    public bool ContainsKey(string key)
    {
        lock (_Lock)
            return _Values[key] != null;
    }

    /// <summary>The stored value, or defaultValue when the key is missing or cannot be read as T.</summary>
    public T? Get<T>(string key, T? defaultValue = default)
    {
        lock (_Lock)
        {
            if (!_Values.TryGetPropertyValue(key, out JsonNode? node) || node == null)
                return defaultValue;
            try
            {
                return node.Deserialize<T>();
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
            {
                return defaultValue;
            }
        }
    }

    public void Set<T>(string key, T? value)
    {
        lock (_Lock)
        {
            _Values[key] = JsonSerializer.SerializeToNode(value);
            Save();
        }
    }

    public void Clear()
    {
        lock (_Lock)
        {
            _Values.Clear();
            Save();
        }
    }

    private static JsonObject Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject stored)
                return stored;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable file starts the preferences afresh; the next Set rewrites it.
        }
        return new JsonObject();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_FilePath)!);
        // Written to a temporary file first so a crash mid-write leaves the old file intact.
        string temp = _FilePath + ".tmp";
        File.WriteAllText(temp, _Values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, _FilePath, overwrite: true);
    }
}
