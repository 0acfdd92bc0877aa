/*
 * Filter and row-action choices for the history page, and the exception HistoryLocalCipher throws,
 * whose kind separates a missing key (Unavailable) from data that does not open (InvalidEnvelope).
 */
namespace Fendania.Core.Storage;

public enum HistoryFilter
{
    All,
    Dictation,
    Translation
}

/// <summary>The per-row actions of the history page.</summary>
public enum DesktopHistoryAction
{
    Play,
    Download,
    CopyRaw,
    Reclean
}

public enum HistoryStorageFailureKind
{
    Unavailable,
    InvalidEnvelope
}

public sealed class HistoryStorageException : Exception
{
    public HistoryStorageException(HistoryStorageFailureKind kind, string message)
        : base(message)
    {
        Kind = kind;
    }

    public HistoryStorageFailureKind Kind { get; }
}
