/*
 * Reads the port and password that the obs-websocket plug-in keeps in its own config file in the
 * user's OBS settings folder, so a first-time user does not have to type them.
 */
using System.Text.Json;

namespace CelesteAutoRecord.Core;

public static class ObsDiscovery
{
    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(OperatingSystem.IsWindows() ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.UserProfile),
        OperatingSystem.IsWindows() ? "" : ".config", "obs-studio", "plugin_config", "obs-websocket", "config.json");

    /// <summary>
    /// Copies the plug-in's port and, when it requires authentication, its password into the
    /// config. False when the file is missing or unreadable, or the server is disabled.
    /// </summary>
    public static bool TryImport(RecorderConfig config)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(ConfigPath));
            var root = document.RootElement;
            if (root.TryGetProperty("server_enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False) return false;
            if (!root.TryGetProperty("server_port", out var port) || !port.TryGetInt32(out var number)) return false;
            config.ObsPort = number;
            config.ObsPassword = root.TryGetProperty("auth_required", out var auth) && auth.ValueKind == JsonValueKind.True
                && root.TryGetProperty("server_password", out var password) ? password.GetString() ?? "" : "";
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }
}
