namespace PriraRix.Mfp.Core;

/// <summary>
/// Generic MFP error. Caller decides what to do.
/// </summary>
public sealed class MfpException : Exception
{
    public MfpException(string message) : base(message) { }
    public MfpException(string message, Exception inner) : base(message, inner) { }

    /// <summary>Set for authentication failures.
    /// Callers use this to decide whether to retry with credentials.</summary>
    public bool IsAuthFailure { get; init; }

    /// <summary>Set when the device was reached but refused access for the
    /// current user. Re-prompting won't fix this — the UI should show an
    /// access-denied message instead.</summary>
    public bool IsAppAccessDenied { get; init; }

    /// <summary>Set when the host was unreachable at the connection layer.
    /// Distinguishing this from IsAppAccessDenied keeps the UI from telling the
    /// user "access denied" when the real issue is that nothing answered.</summary>
    public bool IsConnectionFailure { get; init; }
}
