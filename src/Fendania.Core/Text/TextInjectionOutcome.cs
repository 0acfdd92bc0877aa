namespace Fendania.Core.Text;

/// <summary>Where a result went: pasted into TargetHwnd, or held in the detached result window for DetachedReason.</summary>
public sealed record TextInjectionOutcome(bool Pasted, nint TargetHwnd, bool Retargeted, string? DetachedReason);
