using Fendania.Core.Text;

namespace Fendania.Core.Translation;

/// <summary>一轮翻译的结果。</summary>
public sealed record TranslationRoundResult(
    bool TranslationSucceeded,
    bool UsedFallbackRawText,
    string OutputText,
    string RawTranscript,
    string TargetLanguage,
    TextInjectionOutcome InjectionOutcome);
