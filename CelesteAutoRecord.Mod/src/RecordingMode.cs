/*
 * Lists the two recording modes as plain enum values.
 */
namespace CelesteAutoRecord.Mod
{
    public enum RecordingMode
    {
        ModeA,
        ModeB,
    }
}
