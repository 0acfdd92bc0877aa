/*
 * Computes the values of the launch splash animation for any moment in time and holds the shapes
 * and colours it is drawn with. Evaluate is pure, so a renderer can call it once per frame with
 * the elapsed time and apply the result. Each stage maps its own time window to 0..1 and then
 * eases it.
 */
namespace Fendania.Core.Auth
{
    public readonly record struct SplashFrameState(
        double ElapsedSeconds,
        double StrokeProgress,
        double FillProgress,
        double EyeOpacity,
        double WordmarkOpacity,
        double WordmarkOffsetY,
        bool IsCompleted);

    /// <summary>
    /// 吉祥物 Draw-On 启动开场的纯数值时间轴：身体描边，随后渐入，字标上移淡入。
    /// </summary>
    public static class BirdSplashTimeline
    {
        public const double ViewBoxWidth = 246, ViewBoxHeight = 228;
        public const double TranslateX = 123, TranslateY = 118;
        public const double TotalDurationSeconds = 2.0;
        public const string BodyPathData =
            "M-86.6 50 Q-80 80 -86 110 Q-48 100 -40.7 91.4 A100 100 0 1 0 -86.6 50 Z";
        public const string BeakPathData = "M65.9 -67 L108.9 -76.3 L86.8 -36 Z";
        public const string WingPathData = "M16 22 C-4 0 -50 12 -74 44 C-40 62 2 62 16 22 Z";
        public const double EyeCenterX = 23.5, EyeCenterY = -44.1, EyeRadius = 12;
        public const string LightBackgroundHex = "#FFFDF7";
        public const string DarkBackgroundHex = "#111827";
        public const string LightStrokeHex = "#1B2A4A";
        public const string DarkStrokeHex = "#E8ECF4";
        public const string BodyFillHex = "#FFC93C";
        public const string WingFillHex = "#FFE7A3";
        public const string BeakFillHex = "#F07800";
        public const string Wordmark = "Fendania";
        public const string? Slogan = null;

        public static SplashFrameState Evaluate(double elapsedSeconds)
        {
            // Times are clamped to 0..2 s. The stroke runs over 0–1.2 s, the wordmark over 0.4–1.2
            // s, the fill over 1.0–1.3 s and the eye over 1.1–1.6 s, so nothing changes after 1.6
            // s.
            double s = Math.Clamp(elapsedSeconds, 0, TotalDurationSeconds);
            double strokeProgress = EaseInOut(Math.Clamp(s / 1.2, 0, 1));
            double fillProgress = EaseOut(Math.Clamp((s - 1.00) / 0.30, 0, 1));
            double eyeOpacity = EaseOut(Math.Clamp((s - 1.10) / 0.50, 0, 1));
            double wordmarkRaw = Math.Clamp((s - 0.40) / 0.80, 0, 1);
            double wordmarkOpacity = EaseOut(wordmarkRaw);
            // The wordmark starts 14 units lower and rises as it fades in. At s = 0.8 the raw
            // value is 0.5, the opacity is 0.75 and the offset is 3.5.
            double wordmarkOffsetY = 14 * (1 - wordmarkOpacity);
            return new SplashFrameState(
                ElapsedSeconds: s,
                StrokeProgress: strokeProgress,
                FillProgress: fillProgress,
                EyeOpacity: eyeOpacity,
                WordmarkOpacity: wordmarkOpacity,
                WordmarkOffsetY: wordmarkOffsetY,
                IsCompleted: elapsedSeconds >= TotalDurationSeconds);
        }

        private static double EaseOut(double x) => 1 - Math.Pow(1 - x, 2);

        /// <summary>
        /// The curve is symmetric about the middle: an input of 0.25 gives 0.125 and an input of
        /// 0.75 gives 0.875.
        /// </summary>
        private static double EaseInOut(double x) => x < 0.5 ? 2 * x * x : 1 - Math.Pow(-2 * x + 2, 2) / 2;
    }
}
