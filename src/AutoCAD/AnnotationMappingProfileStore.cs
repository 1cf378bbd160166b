/*
 * Keeps the named mapping profiles as one indented JSON list in a file under the user's roaming
 * application data folder. Profile names are matched without regard to case. Save and Delete each
 * load the whole list, change it in memory and rewrite the whole file, while the Sync lock covers
 * only Load's read.
 */
using System.Text.Json;

namespace QuareRio.AutoCAD;
internal static class AnnotationMappingProfileStore
{
    public static string FilePath { get; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuareRio", "LANBETRO-GPN", "annotation-mappings.json");
    private static readonly object Sync = new();
    /// <summary>
    /// A file that cannot be read gives an empty list, or throws when throwOnError is set, as Save
    /// and Delete ask so that they never write over profiles they could not read.
    /// </summary>
    public static List<AnnotationMappingProfile> Load(bool throwOnError = false)
    {
        lock (Sync)
        {
            // A missing file gives an empty list without error, and a file holding the JSON
            // literal null also gives an empty list.
            try { return System.IO.File.Exists(FilePath) ? JsonSerializer.Deserialize<List<AnnotationMappingProfile>>(System.IO.File.ReadAllText(FilePath)) ?? new() : new(); }
            catch when (!throwOnError) { return new(); }
        }
    }
    public static void Save(AnnotationMappingProfile profile)
    {
        // A null profile or one with a blank name returns without writing anything.
        if (profile is null || string.IsNullOrWhiteSpace(profile.ProfileName)) return;
        var all = Load(throwOnError: true);
        // Any profile with the same name is removed before the new one is added. Saving "Site A"
        // therefore replaces a stored "site a", and the saved profile moves to the end of the
        // list.
        all.RemoveAll(x => string.Equals(x.ProfileName, profile.ProfileName, StringComparison.OrdinalIgnoreCase));
        all.Add(profile);
        // Creates the folder on the first save.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
    }
    public static void Delete(string name)
    {
        // The file is rewritten even when nothing matched. With no file yet, Delete writes an
        // empty list "[]".
        var all = Load(throwOnError: true);
        all.RemoveAll(x => string.Equals(x.ProfileName, name, StringComparison.OrdinalIgnoreCase));
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
    }
}
