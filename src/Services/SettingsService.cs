using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace MinecraftConnectTool.Services;

/// <summary>
/// The program's one settings file, settings.json in the user's configuration folder. Every read
/// takes the file as it is now, so a hand edit counts at the next read; a missing key gives the
/// caller's default.
/// </summary>
public static class SettingsService
{
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "MinecraftConnectTool", "settings.json");

    public static T Get<T>(string key, T defaultValue)
    {
        var token = Load()[key];
        if (token == null || token.Type == JTokenType.Null) return defaultValue;
        try
        {
            return token.ToObject<T>() ?? defaultValue;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException or InvalidCastException)
        {
            return defaultValue;
        }
    }

    public static void Set<T>(string key, T value)
    {
        var settings = Load();
        settings[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, settings.ToString());
    }

    private static JObject Load()
    {
        if (!File.Exists(FilePath)) return new JObject();
        try
        {
            return JObject.Parse(File.ReadAllText(FilePath));
        }
        catch (JsonException)
        {
            return new JObject();
        }
    }
}
