/*
 * Holds user preferences as properties with defaults, loads them from the JSON file at
 * AppPaths.SettingsFile and writes them back; read or parse failures give default settings, and
 * write failures are ignored.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace LorveRo.Library;

/// <summary>
/// User preferences, persisted as JSON.
/// </summary>
public sealed class Settings
{
    public string Theme { get; set; } = "dark";
    public bool Exclusive { get; set; } = false;
    public bool ExclusiveChosen { get; set; }
    public double Xfade { get; set; }
    public double FxFade { get; set; }
    public double MasterDb { get; set; }
    public double FadeLen { get; set; } = 3;
    public string? DeviceName { get; set; }
    public bool AutoLoud { get; set; } = true;
    public bool AutoQueue { get; set; } = true;
    public bool QueueLoop { get; set; } = true;
    public bool QueueRemovePlayed { get; set; }
    public string? ZaloDir { get; set; }
    public System.Collections.Generic.List<string> WatchFolders { get; set; } = [];

    public static Settings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                return FromJson(File.ReadAllText(AppPaths.SettingsFile));
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { /* fall through to defaults */ }

        return new Settings();
    }

    public static Settings FromJson(string json)
    {
        // A JSON null literal yields null, so defaults are used then; properties absent from the
        // JSON keep their initializer values.
        Settings s = System.Text.Json.JsonSerializer.Deserialize<Settings>(json) ?? new Settings();
        // Exclusive stays on only if ExclusiveChosen was stored as true.
        if (!s.ExclusiveChosen)
        {
            s.Exclusive = false;
        }
        return s;
    }

    public void Save()
    {
        try
        {
            // Writing a side file and then moving it over the real one means a failed write leaves
            // the previous settings file intact.
            string tmp = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* best effort */ }
    }
}
