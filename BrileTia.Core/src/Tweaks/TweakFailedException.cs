namespace BrileTia.Core.Tweaks;

/// <summary>A tweak could not be applied or reverted.</summary>
public sealed class TweakFailedException : System.Exception
{
    public TweakFailedException(string message, string? reason = null) : base(message)
    {
        // Reason falls back to the message, so callers can always read a non-null Reason.
        Reason = reason ?? message;
    }

    /// <summary>Machine-readable reason; the message when none was given.</summary>
    public string Reason { get; }
}
