/*
 * Registers dictation and translation trigger hotkeys, plus two Escape cancel hotkeys, through an
 * IHotkeyPlatform. It turns the platform's HotkeyPressed ids back into DictationTriggered,
 * TranslationTriggered or EscapeTriggered events. Bindings with a key are registered one by one
 * under numbered ids. Modifier-only bindings are handed as whole lists to a platform that
 * implements IModifierChordHotkeyPlatform. All registration state is guarded by _gate, and Status
 * returns a snapshot of it. Configure calls may be repeated, since each first releases the ids it
 * registered before; Dispose releases everything and then disposes the platform.
 */
namespace Fendania.Core.Input;

public sealed class GlobalHotkeyManager : IDisposable
{
    public const int DictationHotkeyId = 1001;
    public const int TranslateHotkeyId = 1002;
    /// <summary>
    /// Key bindings after the first get base + index, so the second and third dictation bindings
    /// get 1101 and 1102. OnHotkeyPressed routes ids 1100–1199 to dictation and 1200 and up to
    /// translation, so the escape ids must stay below 1100.
    /// </summary>
    public const int DictationExtraHotkeyIdBase = 1100;
    public const int TranslateExtraHotkeyIdBase = 1200;
    public const int EscapeCancelHotkeyId = 1003;
    public const int ElevatedEscapeCancelHotkeyId = 1004;
    /// <summary>
    /// Only this platform error marks an action as conflicting; any other registration failure
    /// leaves the conflict flag unset.
    /// </summary>
    public const int ErrorHotkeyAlreadyRegistered = 1409;

    private readonly IHotkeyPlatform _platform;
    private readonly object _gate = new();
    /// <summary>
    /// Ids currently registered with the platform for each action; Configure and Dispose unregister
    /// exactly these ids.
    /// </summary>
    private readonly List<int> _dictationRegIds = [];
    private readonly List<int> _translateRegIds = [];
    /// <summary>
    /// Both chord lists are passed on every ConfigureModifierChords call, so configuring one action
    /// re-sends the other action's current chords.
    /// </summary>
    private IReadOnlyList<HotkeyBinding> _dictationChords = [];
    private IReadOnlyList<HotkeyBinding> _translateChords = [];
    private bool _dictationRegistered;
    /// <summary>
    /// Set only when no binding for the action became active and at least one failed as already
    /// registered.
    /// </summary>
    private bool _dictationConflict;
    private bool _translateRegistered;
    private bool _translateConflict;
    private bool _escapeArmed;
    private bool _elevatedEscapeArmed;
    private bool _capturePaused;
    private bool _disposed;

    public GlobalHotkeyManager(IHotkeyPlatform? platform = null)
    {
        // The default platform is created when none is supplied; Dispose disposes the platform in
        // both cases.
        _platform = platform ?? new Win32HotkeyPlatform();
        _platform.HotkeyPressed += OnHotkeyPressed;
    }

    public event EventHandler? DictationTriggered;
    public event EventHandler? TranslationTriggered;
    public event EventHandler? EscapeTriggered;

    public bool IsCapturePaused
    {
        get { lock (_gate) return _capturePaused; }
        set { lock (_gate) _capturePaused = value; }
    }

    public HotkeyRegistrationStatus Status
    {
        get
        {
            // EscapeArmed is true if either Escape variant is registered.
            lock (_gate)
                return new HotkeyRegistrationStatus(
                    _dictationRegistered,
                    _dictationConflict,
                    _translateRegistered,
                    _translateConflict,
                    _escapeArmed || _elevatedEscapeArmed);
        }
    }

    public bool ConfigureDictationHotkey(HotkeyBinding binding) =>
        ConfigureDictationHotkeys([binding]);

    /// <summary>
    /// Returns true when at least one dictation binding is active, either as a registered key
    /// hotkey or as a modifier-only chord.
    /// </summary>
    public bool ConfigureDictationHotkeys(IReadOnlyList<HotkeyBinding> bindings)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Releasing the previous ids first means a shorter list leaves no stale registrations
            // and the same ids can be registered again.
            foreach (var id in _dictationRegIds)
                _platform.Unregister(id);
            _dictationRegIds.Clear();

            var chords = new List<HotkeyBinding>();
            var any = false;
            var conflict = false;
            var extraIndex = 0;

            foreach (var binding in bindings)
            {
                // Modifier-only bindings are not registered as key hotkeys; they are collected
                // here and handed to the chord platform below.
                if (binding.IsModifierOnly)
                {
                    chords.Add(binding);
                    continue;
                }

                // A binding with neither key nor modifiers is skipped without using up an id.
                if (binding.VirtualKey == 0)
                    continue;

                // Only key bindings advance extraIndex. For [Right Ctrl, Ctrl+Shift+Space,
                // Ctrl+F9], the two key bindings get 1001 and 1101.
                var hotkeyId = extraIndex == 0 ? DictationHotkeyId : DictationExtraHotkeyIdBase + extraIndex;
                extraIndex++;
                if (_platform.Register(hotkeyId, binding.Modifiers, binding.VirtualKey, out var error))
                {
                    _dictationRegIds.Add(hotkeyId);
                    any = true;
                }
                else if (error == ErrorHotkeyAlreadyRegistered)
                {
                    conflict = true;
                }
            }

            _dictationChords = chords;
            // If the platform cannot take chords, collected modifier-only bindings still make the
            // result true.
            if (_platform is IModifierChordHotkeyPlatform chordPlatform)
            {
                var ok = chordPlatform.ConfigureModifierChords(_dictationChords, _translateChords);
                if (chords.Count > 0 && ok)
                    any = true;
            }
            else if (chords.Count > 0)
            {
                any = true;
            }

            _dictationRegistered = any;
            // A conflict is reported only when nothing is active; any success clears it.
            _dictationConflict = !any && conflict;
            return any;
        }
    }

    public bool ConfigureTranslationHotkey(HotkeyBinding binding) =>
        ConfigureTranslationHotkeys([binding]);

    /// <summary>
    /// Mirrors ConfigureDictationHotkeys, using the translation id list and flags and the ids 1002,
    /// then 1201 and 1202.
    /// </summary>
    public bool ConfigureTranslationHotkeys(IReadOnlyList<HotkeyBinding> bindings)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            foreach (var id in _translateRegIds)
                _platform.Unregister(id);
            _translateRegIds.Clear();

            var chords = new List<HotkeyBinding>();
            var any = false;
            var conflict = false;
            var extraIndex = 0;

            foreach (var binding in bindings)
            {
                if (binding.IsModifierOnly)
                {
                    chords.Add(binding);
                    continue;
                }

                if (binding.VirtualKey == 0)
                    continue;

                var hotkeyId = extraIndex == 0 ? TranslateHotkeyId : TranslateExtraHotkeyIdBase + extraIndex;
                extraIndex++;
                if (_platform.Register(hotkeyId, binding.Modifiers, binding.VirtualKey, out var error))
                {
                    _translateRegIds.Add(hotkeyId);
                    any = true;
                }
                else if (error == ErrorHotkeyAlreadyRegistered)
                {
                    conflict = true;
                }
            }

            _translateChords = chords;
            if (_platform is IModifierChordHotkeyPlatform chordPlatform)
            {
                // Sends the dictation chords kept from the last dictation call together with the
                // new translation chords.
                var ok = chordPlatform.ConfigureModifierChords(_dictationChords, _translateChords);
                if (chords.Count > 0 && ok)
                    any = true;
            }
            else if (chords.Count > 0)
            {
                any = true;
            }

            _translateRegistered = any;
            _translateConflict = !any && conflict;
            return any;
        }
    }

    /// <summary>
    /// When either Escape variant is already armed, nothing is re-registered and true is returned.
    /// After Dispose, it returns false.
    /// </summary>
    public bool ArmEscapeCancel()
    {
        lock (_gate)
        {
            if (_disposed || _escapeArmed || _elevatedEscapeArmed)
                return _escapeArmed || _elevatedEscapeArmed;

            // The two variants are tried independently and their errors are discarded, so arming
            // succeeds if either one registers.
            _escapeArmed = _platform.Register(
                EscapeCancelHotkeyId,
                HotkeyBinding.EscapeCancel.Modifiers,
                HotkeyBinding.EscapeCancel.VirtualKey,
                out _);

            _elevatedEscapeArmed = _platform.Register(
                ElevatedEscapeCancelHotkeyId,
                HotkeyBinding.ElevatedEscapeCancel.Modifiers,
                HotkeyBinding.ElevatedEscapeCancel.VirtualKey,
                out _);

            return _escapeArmed || _elevatedEscapeArmed;
        }
    }

    /// <summary>
    /// Unregisters only the variants that actually armed.
    /// </summary>
    public void DisarmEscapeCancel()
    {
        lock (_gate)
        {
            if (!_escapeArmed && !_elevatedEscapeArmed)
                return;

            if (_escapeArmed)
            {
                _platform.Unregister(EscapeCancelHotkeyId);
                _escapeArmed = false;
            }

            if (_elevatedEscapeArmed)
            {
                _platform.Unregister(ElevatedEscapeCancelHotkeyId);
                _elevatedEscapeArmed = false;
            }
        }
    }

    /// <summary>
    /// A paused capture or a disposed manager drops every press.
    /// </summary>
    private void OnHotkeyPressed(object? sender, int id)
    {
        if (_disposed || IsCapturePaused)
            return;

        // Dictation is checked first, and its range ends below the translation base.
        if (id == DictationHotkeyId || (id >= DictationExtraHotkeyIdBase && id < TranslateExtraHotkeyIdBase))
        {
            DictationTriggered?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Every id of 1200 or more counts as translation.
        if (id == TranslateHotkeyId || id >= TranslateExtraHotkeyIdBase)
        {
            TranslationTriggered?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (id == EscapeCancelHotkeyId || id == ElevatedEscapeCancelHotkeyId)
        {
            // Escape presses raise the event only while an Escape variant is armed.
            if (_escapeArmed || _elevatedEscapeArmed)
                EscapeTriggered?.Invoke(this, EventArgs.Empty);
            return;
        }
    }

    /// <summary>
    /// Marks the manager disposed first, so later Configure calls throw and ArmEscapeCancel returns
    /// false. It then releases every id and clears both chord lists on the platform.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;

            if (_escapeArmed)
            {
                _platform.Unregister(EscapeCancelHotkeyId);
                _escapeArmed = false;
            }

            if (_elevatedEscapeArmed)
            {
                _platform.Unregister(ElevatedEscapeCancelHotkeyId);
                _elevatedEscapeArmed = false;
            }

            foreach (var id in _dictationRegIds)
                _platform.Unregister(id);
            _dictationRegIds.Clear();
            _dictationRegistered = false;

            foreach (var id in _translateRegIds)
                _platform.Unregister(id);
            _translateRegIds.Clear();
            _translateRegistered = false;

            _dictationChords = [];
            _translateChords = [];
            if (_platform is IModifierChordHotkeyPlatform chordPlatform)
                chordPlatform.ConfigureModifierChords([], []);
        }

        // The handler is detached before the platform is disposed, outside the lock.
        _platform.HotkeyPressed -= OnHotkeyPressed;
        _platform.Dispose();
    }
}
