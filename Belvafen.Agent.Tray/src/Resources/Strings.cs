/*
 * Strings serves every piece of interface text from the embedded resources through one shared
 * ResourceManager. Each property passes its own name, taken with nameof, to Get as the resource
 * key. No value is cached, so each read looks the key up again in whatever UI culture is current
 * at that moment. When a key has no entry, its name comes back instead of null, so the screen
 * shows the key rather than a blank. Format fills placeholders in a fetched text using the
 * formatting culture, which is a separate setting from the culture that chose the text.
 */
using System.Globalization;
using System.Resources;

namespace Belvafen.Agent.Tray.Resources;

/// <summary>
/// Localised interface strings, read from the embedded resources in the current UI culture.
/// A missing entry falls back to its own name.
/// </summary>
public static class Strings
{
    /// <summary>
    /// The base name must match the manifest name of the embedded .resources file in this assembly.
    /// If no resource set can be found for the culture or the neutral fallback, GetString throws
    /// MissingManifestResourceException rather than returning null. The fallback to the key name in
    /// Get does not cover that case. Built once when the class is first touched and shared by every
    /// property.
    /// </summary>
    private static readonly ResourceManager Manager = new(
        "Belvafen.Agent.Tray.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// GetString walks from CurrentUICulture towards the neutral resources and returns null only
    /// when no culture in that chain has the key. The ?? then returns the key itself. For example,
    /// if ConsentTitle has no entry anywhere, the text shown is "ConsentTitle". A null name is not
    /// handled here, and ResourceManager throws ArgumentNullException for it.
    /// </summary>
    public static string Get(string name) =>
        Manager.GetString(name, CultureInfo.CurrentUICulture) ?? name;

    /// <summary>
    /// Uses CurrentCulture, not CurrentUICulture, so digits, dates and separators follow the
    /// regional setting even when the text comes from a different language. For example,
    /// Format("{0} h {1} min", 2, 5) gives "2 h 5 min". string.Format ignores extra arguments but
    /// throws FormatException when a placeholder index has no argument. A translated entry must
    /// therefore use no higher indices than the caller passes. A key that fell back to its own name
    /// has no placeholders, so its arguments simply vanish.
    /// </summary>
    public static string Format(string text, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, text, args);

    // Employer and admin
    public static string YourEmployer => Get(nameof(YourEmployer));
    /// <summary>
    /// Renaming a property changes the key it reads, because nameof yields the new name. Every
    /// culture's resource entry must be renamed with it, or the property starts showing its own
    /// name.
    /// </summary>
    public static string YourEmployerStart => Get(nameof(YourEmployerStart));
    public static string YourAdmin => Get(nameof(YourAdmin));
    public static string YourAdminStart => Get(nameof(YourAdminStart));

    // Consent
    public static string ConsentTitle => Get(nameof(ConsentTitle));
    /// <summary>
    /// Each read calls Get afresh, so the language follows the UI culture at the time of reading. A
    /// value stored in a field or assigned to a control once keeps the old language until it is
    /// read again.
    /// </summary>
    public static string ConsentIntro => Get(nameof(ConsentIntro));
    public static string ConsentIntroReview => Get(nameof(ConsentIntroReview));
    public static string ConsentSeesHeading => Get(nameof(ConsentSeesHeading));
    public static string ConsentSeesApps => Get(nameof(ConsentSeesApps));
    public static string ConsentSeesWebsites => Get(nameof(ConsentSeesWebsites));
    public static string ConsentSeesTransfers => Get(nameof(ConsentSeesTransfers));
    public static string ConsentSeesDetails => Get(nameof(ConsentSeesDetails));
    public static string ConsentSeesRemote => Get(nameof(ConsentSeesRemote));
    public static string ConsentSeesWork => Get(nameof(ConsentSeesWork));
    public static string ConsentSeesNothing => Get(nameof(ConsentSeesNothing));
    public static string ConsentSeesMore => Get(nameof(ConsentSeesMore));
    public static string ConsentNeverHeading => Get(nameof(ConsentNeverHeading));
    public static string ConsentNeverKeys => Get(nameof(ConsentNeverKeys));
    public static string ConsentNeverScreen => Get(nameof(ConsentNeverScreen));
    public static string ConsentNeverContents => Get(nameof(ConsentNeverContents));
    public static string ConsentNeverPersonal => Get(nameof(ConsentNeverPersonal));
    public static string ConsentDeclineHeading => Get(nameof(ConsentDeclineHeading));
    public static string ConsentDeclineBody => Get(nameof(ConsentDeclineBody));
    public static string ConsentDeclineWork => Get(nameof(ConsentDeclineWork));
    public static string ConsentDeclineChat => Get(nameof(ConsentDeclineChat));
    public static string ConsentSmallPrint => Get(nameof(ConsentSmallPrint));
    public static string ConsentPrivacyPolicy => Get(nameof(ConsentPrivacyPolicy));
    public static string ConsentAcceptableUse => Get(nameof(ConsentAcceptableUse));
    public static string ConsentDecideFooter => Get(nameof(ConsentDecideFooter));
    public static string ConsentAgree => Get(nameof(ConsentAgree));
    public static string ConsentDecline => Get(nameof(ConsentDecline));
    public static string ConsentNotNow => Get(nameof(ConsentNotNow));
    public static string ConsentAgreedOn => Get(nameof(ConsentAgreedOn));
    public static string ConsentDeclinedOn => Get(nameof(ConsentDeclinedOn));
    public static string ConsentWithdraw => Get(nameof(ConsentWithdraw));
    public static string ConsentAgreeNow => Get(nameof(ConsentAgreeNow));
    public static string ConsentClose => Get(nameof(ConsentClose));
    public static string ConsentWithdrawConfirm => Get(nameof(ConsentWithdrawConfirm));
    public static string ConsentWithdrawYes => Get(nameof(ConsentWithdrawYes));
    public static string ConsentWithdrawNo => Get(nameof(ConsentWithdrawNo));
    public static string RecordsLink => Get(nameof(RecordsLink));
    public static string RecordsTitle => Get(nameof(RecordsTitle));
    public static string DeclinedBannerTitle => Get(nameof(DeclinedBannerTitle));
    public static string DeclinedBannerBody => Get(nameof(DeclinedBannerBody));
    public static string DeclinedBannerButton => Get(nameof(DeclinedBannerButton));

    // Welcome
    public static string WelcomeTitle => Get(nameof(WelcomeTitle));
    public static string WelcomeBodyWork => Get(nameof(WelcomeBodyWork));
    public static string WelcomeBodyNoWork => Get(nameof(WelcomeBodyNoWork));
    public static string WelcomeDismiss => Get(nameof(WelcomeDismiss));

    // Not running / removed
    public static string NotRunningTitle => Get(nameof(NotRunningTitle));
    public static string NotRunningBody => Get(nameof(NotRunningBody));
    public static string NotRunningRetry => Get(nameof(NotRunningRetry));
    public static string RemovedTitle => Get(nameof(RemovedTitle));
    public static string RemovedBody => Get(nameof(RemovedBody));
    public static string RemovedConnectTitle => Get(nameof(RemovedConnectTitle));

    // Connect
    public static string ConnectTitle => Get(nameof(ConnectTitle));
    public static string ConnectIntro => Get(nameof(ConnectIntro));
    public static string ConnectEmailLabel => Get(nameof(ConnectEmailLabel));
    public static string ConnectEmailPlaceholder => Get(nameof(ConnectEmailPlaceholder));
    public static string ConnectIdLabel => Get(nameof(ConnectIdLabel));
    public static string ConnectIdPlaceholder => Get(nameof(ConnectIdPlaceholder));
    public static string ConnectHint => Get(nameof(ConnectHint));
    public static string ConnectButton => Get(nameof(ConnectButton));
    public static string Connecting => Get(nameof(Connecting));
    public static string ConnectStillTrying => Get(nameof(ConnectStillTrying));
    public static string ConnectNotRunning => Get(nameof(ConnectNotRunning));
    public static string ConnectRefusedFallback => Get(nameof(ConnectRefusedFallback));

    // Status
    public static string StatusNotRunning => Get(nameof(StatusNotRunning));
    public static string StatusNotRunningDetail => Get(nameof(StatusNotRunningDetail));
    public static string StatusConnectedTo => Get(nameof(StatusConnectedTo));
    public static string StatusConnected => Get(nameof(StatusConnected));
    public static string StatusConnectedDetail => Get(nameof(StatusConnectedDetail));
    public static string StatusOffline => Get(nameof(StatusOffline));
    /// <summary>One word, for the head strip.</summary>
    public static string StatusOfflineShort => Get(nameof(StatusOfflineShort));
    /// <summary>
    /// The short and long forms are separate keys and fall back on their own. One can be translated
    /// while the other still shows its key name.
    /// </summary>
    public static string StatusOfflineDetail => Get(nameof(StatusOfflineDetail));
    public static string StatusConnecting => Get(nameof(StatusConnecting));
    public static string StatusConnectingDetail => Get(nameof(StatusConnectingDetail));
    public static string StatusNotConnectedYet => Get(nameof(StatusNotConnectedYet));
    public static string StatusNotConnectedYetDetail => Get(nameof(StatusNotConnectedYetDetail));
    public static string StatusRemovedFrom => Get(nameof(StatusRemovedFrom));
    public static string StatusRemoved => Get(nameof(StatusRemoved));
    public static string StatusRemovedDetail => Get(nameof(StatusRemovedDetail));
    public static string StatusNotConnected => Get(nameof(StatusNotConnected));
    public static string StatusUpdate => Get(nameof(StatusUpdate));
    /// <summary>One word, for the head strip.</summary>
    public static string StatusUpdateShort => Get(nameof(StatusUpdateShort));
    public static string StatusUpdateDetail => Get(nameof(StatusUpdateDetail));
    public static string StatusMonitoringOff => Get(nameof(StatusMonitoringOff));

    // Updates
    public static string UpdateRequiredTitle => Get(nameof(UpdateRequiredTitle));
    public static string UpdateRequiredBody => Get(nameof(UpdateRequiredBody));
    public static string UpdateOptionalTitle => Get(nameof(UpdateOptionalTitle));
    public static string UpdateOptionalBody => Get(nameof(UpdateOptionalBody));
    public static string UpdateVersion => Get(nameof(UpdateVersion));
    public static string UpdateNewVersion => Get(nameof(UpdateNewVersion));
    public static string UpdateNow => Get(nameof(UpdateNow));
    public static string UpdateDownloading => Get(nameof(UpdateDownloading));
    public static string UpdateDownloadingDetail => Get(nameof(UpdateDownloadingDetail));
    public static string UpdateInstalling => Get(nameof(UpdateInstalling));
    public static string UpdateInstallingDetail => Get(nameof(UpdateInstallingDetail));
    public static string UpdateDownloaded => Get(nameof(UpdateDownloaded));
    public static string UpdateTryAgain => Get(nameof(UpdateTryAgain));
    public static string UpdateFailed => Get(nameof(UpdateFailed));
    public static string UpdatePreparing => Get(nameof(UpdatePreparing));
    public static string UpdateManual => Get(nameof(UpdateManual));
    public static string UpdateWhatsNew => Get(nameof(UpdateWhatsNew));

    // Work time
    public static string WorkTimeToday => Get(nameof(WorkTimeToday));
    public static string BreakTimeNow => Get(nameof(BreakTimeNow));
    public static string DurationHoursMinutes => Get(nameof(DurationHoursMinutes));
    public static string DurationMinutes => Get(nameof(DurationMinutes));

    // Tray
    public static string TrayOpen => Get(nameof(TrayOpen));
    public static string TrayOpenChat => Get(nameof(TrayOpenChat));
    public static string TrayRecords => Get(nameof(TrayRecords));

    // Toasts
    public static string ToastNewMessage => Get(nameof(ToastNewMessage));
    /// <summary>
    /// Get does no plural selection. The singular and plural are separate keys, and the code that
    /// uses them decides which one applies.
    /// </summary>
    public static string ToastNewMessages => Get(nameof(ToastNewMessages));
    public static string ToastOpenChat => Get(nameof(ToastOpenChat));
    public static string ToastConsentTitle => Get(nameof(ToastConsentTitle));
    public static string ToastConsentBody => Get(nameof(ToastConsentBody));
    public static string ToastConnectTitle => Get(nameof(ToastConnectTitle));
    public static string ToastConnectBody => Get(nameof(ToastConnectBody));
    public static string ToastStartDayTitle => Get(nameof(ToastStartDayTitle));
    public static string ToastStartDayBody => Get(nameof(ToastStartDayBody));
    public static string ToastUpdateTitle => Get(nameof(ToastUpdateTitle));
    public static string ToastUpdateBody => Get(nameof(ToastUpdateBody));

    // Break / new-task notes
    public static string ChatBreakTitle => Get(nameof(ChatBreakTitle));
    public static string ChatBreakNote => Get(nameof(ChatBreakNote));
    public static string ChatBreakNoNote => Get(nameof(ChatBreakNoNote));
    public static string ChatMessageOwner => Get(nameof(ChatMessageOwner));

    // Shortcut
    public static string Shortcut => Get(nameof(Shortcut));
    public static string ShortcutHint => Get(nameof(ShortcutHint));

    // More menu
    public static string MenuMore => Get(nameof(MenuMore));
    public static string MenuVersion => Get(nameof(MenuVersion));
    public static string MenuUpToDate => Get(nameof(MenuUpToDate));
    public static string MenuUpdateReady => Get(nameof(MenuUpdateReady));
    public static string MenuFeedback => Get(nameof(MenuFeedback));
    public static string MenuPoliciesHeading => Get(nameof(MenuPoliciesHeading));
    public static string MenuHide => Get(nameof(MenuHide));

    // Tray
    public static string TrayFeedback => Get(nameof(TrayFeedback));
    /// <summary>
    /// Property order and the heading comments play no part in lookup. Two groups share the Tray
    /// heading, yet their keys cannot clash, because the compiler already rejects two properties
    /// with the same name in one class.
    /// </summary>
    public static string TrayIssue => Get(nameof(TrayIssue));
}
