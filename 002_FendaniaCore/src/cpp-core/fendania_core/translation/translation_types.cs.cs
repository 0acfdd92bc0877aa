using Fendania.Core.Text;

namespace Fendania.Core.Translation;

/// <summary>翻译目标语言条目。</summary>
public sealed record TranslationTargetItem(string Code, string JaLabel, string EnLabel);

/// <summary>一轮翻译的结果。</summary>
public sealed record TranslationRoundResult(
    bool TranslationSucceeded,
    bool UsedFallbackRawText,
    string OutputText,
    string RawTranscript,
    string TargetLanguage,
    TextInjectionOutcome InjectionOutcome);
