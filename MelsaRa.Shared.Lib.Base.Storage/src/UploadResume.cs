namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Threads your own resume bookkeeping through a resumable multipart upload: the state an earlier attempt
/// recorded, and a callback that receives the up-to-date state so you can store it and survive the next
/// restart.
/// </summary>
public sealed class UploadResume
{
    private readonly Action<ResumableUploadState?> _save;

    /// <param name="previous">State saved by an earlier attempt, or <c>null</c> to start fresh.</param>
    /// <param name="save">Called with the up-to-date state whenever it is saved; <c>null</c> when the record is cleared.</param>
    public UploadResume(ResumableUploadState? previous, Action<ResumableUploadState?> save)
    {
        // Null means this is a fresh upload with nothing earlier to resume.
        Previous = previous;
        // A null callback is rejected here, so it fails at construction rather than at the first
        // save partway through an upload.
        _save = save ?? throw new ArgumentNullException(nameof(save));
    }

    /// <summary>The state saved by an earlier attempt, or <c>null</c> when this is a fresh upload.</summary>
    public ResumableUploadState? Previous { get; }

    /// <summary>Bytes the session already held when the most recent call began; zero on a fresh upload.</summary>
    public long ResumedBytes { get; set; }

    /// <summary>Records the upload's current state by passing it to the save callback; <c>null</c> clears it.</summary>
    public void Save(ResumableUploadState? state) => _save(state);
}
