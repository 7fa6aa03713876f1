namespace Celeste.Mod.ClimbTrials.Online;

/// <summary>Where the upload of a run is.</summary>
public enum UploadState
{
    /// <summary>
    /// None is implicitly 0, so it is the default UploadState.
    /// </summary>
    None,
    Submitting,
    Accepted,
    Failed,
}
