/*
 * Reads and writes the application settings as indented JSON in a per-user folder, or in a
 * caller-given folder. Each saved file is stamped with an install generation built from registry
 * values, and Load discards settings whose stamp differs from the current one. Save writes a
 * temporary file and then moves it over the real one.
 */
namespace SELVEZO.MediaStudio.Services;

public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _folder;
    private readonly bool _customFolder;
    private readonly string _file;

    public AppSettingsService(string folder = null)
    {
        // A caller-given folder switches on portable mode, which skips the registry lookup.
        _customFolder = folder != null;
        _folder = folder ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SELVEZO Media Studio");
        _file = Path.Combine(_folder, "settings.json");
    }

    // HKLM first, HKCU second; every non-empty value is joined with "+".
    private string CurrentInstallGeneration()
    {
        if (_customFolder) return "";   // portable mode keeps the bare-read semantics

        var parts = new List<string>();
        foreach (var root in new[]
            { @"HKEY_LOCAL_MACHINE\Software\SELVEZO Media Studio",
              @"HKEY_CURRENT_USER\Software\SELVEZO Media Studio" })
        {
            try
            {
                var g = Microsoft.Win32.Registry.GetValue(root, "InstallGeneration", null) as string;
                // If HKLM holds "A" and HKCU holds "B", the result is "A+B". If only HKCU holds
                // "B", it is "B". If neither has a value or a read throws, it is "".
                if (!string.IsNullOrEmpty(g)) parts.Add(g);
            }
            catch { }
        }
        return string.Join("+", parts);
    }

    public Models.AppSettings Load()
    {
        try
        {
            if (!File.Exists(_file)) return new Models.AppSettings();
            // A JSON literal null deserializes to null, and the ?? then falls back to defaults.
            var s = JsonSerializer.Deserialize<Models.AppSettings>(
                File.ReadAllText(_file), JsonOptions) ?? new Models.AppSettings();
            var current = CurrentInstallGeneration();
            if (s.InstallGeneration != current)
            {
                // Written on a different install generation: start again from defaults.
                return new Models.AppSettings { InstallGeneration = current };
            }
            // Files written without a Subtitle section get a default instance, so callers never
            // see it null.
            s.Subtitle ??= new();
            return s;
        }
        catch
        {
            // Never let a bad settings file block start-up.
            try
            {
                if (File.Exists(_file))
                    File.Delete(_file);
            }
            catch { }
            // Unlike the mismatch branch, these defaults carry no generation, but Save stamps one
            // on the next write.
            return new Models.AppSettings();
        }
    }

    public void Save(Models.AppSettings settings)
    {
        settings.InstallGeneration = CurrentInstallGeneration();
        Directory.CreateDirectory(_folder);
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
        // The overwriting move replaces settings.json in one step, so a failed write leaves only
        // the .tmp behind and not a truncated settings file.
        File.Move(tmp, _file, true);
    }
}
