namespace Fendania.App.Onboarding;

public enum OnboardingStep
{
    Splash,
    EmailSignIn,
    OtpVerify,
    DeviceLimitEviction,
    MicrophonePermission,
    FirstTrySpeak,
}
