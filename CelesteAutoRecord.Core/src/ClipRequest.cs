

/*
 * Carries one clip job as an immutable value (a map recording, the saved clip, start and end times
 * and a revision), set by constructor or initializer and read through properties or positional
 * deconstruction.
 */
namespace CelesteAutoRecord.Core;

public sealed record ClipRequest
{
    /// <summary>
    /// Stores each argument as given with no range check, so Start and End pass through in any
    /// order.
    /// </summary>
    public ClipRequest(MapRecording Map, SavedClip Clip, double Start, double End, int Revision)
    {
        map = Map;
        clip = Clip;
        start = Start;
        end = End;
        revision = Revision;
    }

    /// <summary>
    /// The record's value equality compares these five fields, so two requests are equal only when
    /// all five match.
    /// </summary>
    private readonly MapRecording map;
    private readonly SavedClip clip;
    private readonly double start;
    private readonly double end;
    private readonly int revision;
    public MapRecording Map
    {
        get
        {
            return map;
        }

        init
        {
            map = value;
        }
    }

    public SavedClip Clip
    {
        get
        {
            return clip;
        }

        init
        {
            clip = value;
        }
    }

    public double Start
    {
        get
        {
            return start;
        }

        init
        {
            start = value;
        }
    }

    public double End
    {
        get
        {
            return end;
        }

        init
        {
            end = value;
        }
    }

    /// <summary>
    /// Because each property has an init accessor, a with expression can copy a request and change
    /// only Revision.
    /// </summary>
    public int Revision
    {
        get
        {
            return revision;
        }

        init
        {
            revision = value;
        }
    }

    /// <summary>
    /// Output order matches the constructor, so var (map, clip, start, end, revision) = request
    /// unpacks it.
    /// </summary>
    public void Deconstruct(out MapRecording Map, out SavedClip Clip, out double Start, out double End, out int Revision)
    {
        Map = this.Map;
        Clip = this.Clip;
        Start = this.Start;
        End = this.End;
        Revision = this.Revision;
    }
}
