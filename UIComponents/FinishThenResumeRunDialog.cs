namespace UIComponents;

/// <summary>
/// The finish-run dialog shown before another run is resumed: the current run is finished first,
/// without opening a new run, as the resumed run takes its place.
/// </summary>
public class FinishThenResumeRunDialog : FinishRunDialog
{
    public FinishThenResumeRunDialog()
    {
        Message = "The current run must be finished before another run is resumed.";
    }
}
