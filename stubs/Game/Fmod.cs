// A plain stand-in for the FMOD type the mod uses, so the mod compiles and runs outside the game.
// It is not the real sound library: it plays nothing.

namespace FMOD.Studio
{
    /// <summary>A sound event handle; the mod only passes it along.</summary>
    public class EventInstance { }
}
