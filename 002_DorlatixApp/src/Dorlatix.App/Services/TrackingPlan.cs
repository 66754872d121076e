/*
 * Holds the analytics tracking plan as string constants: event names under Event and screen names
 * under Screen. Each class also has an All list that repeats its constants in the same order they
 * are declared, so both can be enumerated, for example to check that a name belongs to the plan.
 * Nothing derives All from the constants, so a new constant must be added to its list by hand or
 * it will be missing from every enumeration. The constants are compile-time values, so callers use
 * the text itself, and changing a string's text changes the recorded name.
 */
namespace Dorlatix.App.Services;

/// <summary>The tracking plan as code.</summary>
internal static class TrackingPlan
{
    /// <summary>The version these members were generated from.</summary>
    public const string Version = "2026-11-17";

    /// <summary>Build key.</summary>
    public const string WriteKey = "YOUR_WRITE_KEY";

    /// <summary>Tracking plan events.</summary>
    public static class Event
    {
        /// <summary>
        /// Event values name an object and then a past-tense action in title case with spaces, for
        /// example "Application Installed"; these first three cover the app's install, open and
        /// quit.
        /// </summary>
        public const string ApplicationInstalled = "Application Installed";
        public const string ApplicationOpened = "Application Opened";
        public const string ApplicationQuit = "Application Quit";
        public const string AccountSignedOut = "Account Signed Out";
        /// <summary>
        /// Onboarding events come at two levels, per step (viewed, completed) and for the whole
        /// flow (completed here, dismissed further down).
        /// </summary>
        public const string OnboardingStepViewed = "Onboarding Step Viewed";
        public const string OnboardingStepCompleted = "Onboarding Step Completed";
        public const string OnboardingCompleted = "Onboarding Completed";
        /// <summary>
        /// Playground start and end form a pair, so a session of the trial pipeline can be bounded
        /// by the two events.
        /// </summary>
        public const string PlaygroundStarted = "Playground Started";
        public const string PlaygroundEnded = "Playground Ended";
        public const string OnboardingDismissed = "Onboarding Dismissed";
        public const string CallAppChanged = "Call App Changed";
        /// <summary>
        /// Driver install outcome is split into two events, one for success and one for failure,
        /// rather than one event with a result.
        /// </summary>
        public const string DriverInstallCompleted = "Driver Install Completed";
        public const string DriverInstallFailed = "Driver Install Failed";
        public const string MicrophonePermissionSet = "Microphone Permission Set";
        public const string ApiKeyEntered = "API Key Entered";
        /// <summary>
        /// Restore is tracked both when it is asked for and when a purchase is actually restored,
        /// so the two counts can differ.
        /// </summary>
        public const string RestoreRequested = "Restore Requested";
        public const string PurchaseRestored = "Purchase Restored";
        /// <summary>
        /// Pricing and checkout events follow the paywall from viewing or dismissing prices to
        /// opening checkout.
        /// </summary>
        public const string PricingViewed = "Pricing Viewed";
        public const string PricingDismissed = "Pricing Dismissed";
        public const string CheckoutOpened = "Checkout Opened";
        public const string SubscriptionTrialMinutesUsed = "Subscription Trial Minutes Used";
        public const string PlanStartRequested = "Plan Start Requested";
        public const string ReferralShared = "Referral Shared";
        public const string ReferralCodeEntered = "Referral Code Entered";
        /// <summary>
        /// Session events end either as Ended or as Failed, giving three names for one session's
        /// life.
        /// </summary>
        public const string SessionStarted = "Session Started";
        public const string SessionEnded = "Session Ended";
        public const string SessionFailed = "Session Failed";

        /// <summary>Every event in the plan.</summary>
        public static IReadOnlyList<string> All { get; } = new string[]
            {
                ApplicationInstalled,
                ApplicationOpened,
                ApplicationQuit,
                AccountSignedOut,
                OnboardingStepViewed,
                OnboardingStepCompleted,
                OnboardingCompleted,
                PlaygroundStarted,
                PlaygroundEnded,
                OnboardingDismissed,
                CallAppChanged,
                DriverInstallCompleted,
                DriverInstallFailed,
                MicrophonePermissionSet,
                ApiKeyEntered,
                RestoreRequested,
                PurchaseRestored,
                PricingViewed,
                PricingDismissed,
                CheckoutOpened,
                SubscriptionTrialMinutesUsed,
                PlanStartRequested,
                ReferralShared,
                ReferralCodeEntered,
                SessionStarted,
                SessionEnded,
                SessionFailed,
            };
    }

    /// <summary>Tracking plan screens.</summary>
    public static class Screen
    {
        /// <summary>
        /// Onboarding screens share the "Onboarding: " prefix, which keeps them apart from
        /// standalone screens with the same words, as "Onboarding: API Key" is from "API Key".
        /// </summary>
        public const string OnboardingPlayground = "Onboarding: Playground";
        public const string OnboardingWelcome = "Onboarding: Welcome";
        public const string OnboardingLanguages = "Onboarding: Languages";
        public const string OnboardingDevices = "Onboarding: Devices";
        public const string OnboardingDriver = "Onboarding: Driver";
        public const string OnboardingCallApp = "Onboarding: Call App";
        public const string OnboardingMicrophone = "Onboarding: Microphone";
        public const string OnboardingApiKey = "Onboarding: API Key";
        public const string OnboardingPaywall = "Onboarding: Paywall";
        /// <summary>
        /// Screens outside onboarding carry no prefix.
        /// </summary>
        public const string Main = "Main";
        public const string Pricing = "Pricing";
        public const string Recordings = "Recordings";
        public const string ApiKey = "API Key";
        public const string Referral = "Referral";

        /// <summary>Every screen in the plan.</summary>
        public static IReadOnlyList<string> All { get; } = new string[]
            {
                OnboardingPlayground,
                OnboardingWelcome,
                OnboardingLanguages,
                OnboardingDevices,
                OnboardingDriver,
                OnboardingCallApp,
                OnboardingMicrophone,
                OnboardingApiKey,
                OnboardingPaywall,
                Main,
                Pricing,
                Recordings,
                ApiKey,
                Referral,
            };
    }
}
