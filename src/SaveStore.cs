using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MapMemory;

/// <summary>
/// The saves in one folder, a JSON file for each map and mode, so that a map played solo and as the
/// Fusion host keep apart.
/// </summary>
internal sealed class SaveStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _folder;

    public SaveStore(string folder) => _folder = folder;

    /// <summary>Null when the map has no save in this mode; a file that can't be read throws.</summary>
    public Snapshot? Read(string map, string mode) =>
        Exists(map, mode) ? Load(PathOf(map, mode)) : null;

    public void Write(Snapshot save)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(PathOf(save.Map, save.Mode), JsonSerializer.Serialize(save, Options));
    }

    public bool Exists(string map, string mode) => File.Exists(PathOf(map, mode));

    public bool Delete(string map, string mode)
    {
        if (!Exists(map, mode)) return false;
        File.Delete(PathOf(map, mode));
        return true;
    }

    /// <summary>
    /// A file that can't be read is left out, so that one bad file leaves the others listed; it stays
    /// on disk, and loading its map reports it.
    /// </summary>
    public List<Snapshot> List()
    {
        var saves = new List<Snapshot>();
        if (!Directory.Exists(_folder)) return saves;
        foreach (string file in Directory.GetFiles(_folder, "*.json"))
        {
            try
            {
                if (Load(file) is Snapshot save) saves.Add(save);
            }
            catch (JsonException)
            {
            }
        }
        return saves;
    }

    private static Snapshot? Load(string file) => JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(file), Options);

    /// <summary>A barcode may hold characters that a file name can't, so those become '_'.</summary>
    private string PathOf(string map, string mode) =>
        Path.Combine(_folder, string.Join("_", $"{map}.{mode}".Split(Path.GetInvalidFileNameChars())) + ".json");
}
