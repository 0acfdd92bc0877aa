namespace Fendania.Core.Speech;

/// <summary>Where <see cref="DictationStateMachine"/> stands: idle, recording, or cleaning up a stopped utterance.</summary>
public enum DictationPhase
{
    Idle,
    Recording,
    /// <summary>
    /// Lasts from stop until the utterance returns to Idle. ToggleAsync ignores the hotkey during
    /// this phase.
    /// </summary>
    CleaningUp
}
