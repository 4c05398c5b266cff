/*
 * English text for the menu entries and notices the mod shows; an unknown key is shown as given.
 */
namespace CelesteAutoRecord.Core;

public static class RecorderText
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["AUTORECORD_CONFIGURE"] = "Configure OBS and output",
        ["AUTORECORD_DIAGNOSE"] = "Check OBS connection",
        ["AUTORECORD_RETRY_PROCESSING"] = "Retry video processing",
        ["AUTORECORD_CLEANUP"] = "Clear recording materials",
        ["AUTORECORD_TOGGLE_MENU"] = "Arm / disarm recording",
        ["AUTORECORD_OPEN_OUTPUT"] = "Open output folder",
        ["AUTORECORD_RECORDING_MODE"] = "Recording mode",
        ["AUTORECORD_MODE_A"] = "Mode A",
        ["AUTORECORD_MODE_B"] = "Mode B",
        ["AUTORECORD_KEEP_RAW"] = "Keep raw recordings",
        ["AUTORECORD_CALIBRATING"] = "Calibrating capture timing...",
    };

    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
