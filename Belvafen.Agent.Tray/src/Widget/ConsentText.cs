using System.Collections.Generic;
using Belvafen.Agent.Tray.Resources;
using Belvafen.Agent.Core.Work;
namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// The wording of the consent notice as one testable place.
/// </summary>
public static class ConsentText
{
    // Who to call the employer: the real company the install was configured with, else the neutral phrase.
    public static string Employer(string company, bool sentenceStart = false)
        => string.IsNullOrWhiteSpace(company) ? (sentenceStart ? Strings.YourEmployerStart : Strings.YourEmployer) : company.Trim();

    // Who to call the admin people: the real owner the install was configured with, else the neutral phrase.
    public static string Owner(string owner, bool sentenceStart = false)
        => string.IsNullOrWhiteSpace(owner) ? (sentenceStart ? Strings.YourAdminStart : Strings.YourAdmin) : owner.Trim();

    /// <summary>
    /// Builds the notice for one scope. Each enabled scope flag adds its own "sees" lines, apps and
    /// websites adding two. When no flag is on, the list holds a single "sees nothing" line, so it
    /// is never empty.
    /// </summary>
    public static ConsentNoticeView Build(MonitoringScope scope, string company, string owner, bool chatOn = true)
    {
        // name is the mid-sentence form and firm the sentence-start form. Both fall back to the
        // neutral phrase when company is blank.
        string name = Employer(company);
        string firm = Employer(company, sentenceStart: true);
        var sees = new List<string>();
        if (scope.AppsAndWebsites) { sees.Add(Strings.ConsentSeesApps); sees.Add(Strings.ConsentSeesWebsites); }
        if (scope.Transfers) sees.Add(Strings.ConsentSeesTransfers);
        if (scope.TransferDetails) sees.Add(Strings.Format(Strings.ConsentSeesDetails, name));
        if (scope.RemoteAndInstalls) sees.Add(Strings.ConsentSeesRemote);
        if (scope.WorkHours) sees.Add(Strings.ConsentSeesWork);
        // Keeps the "sees" list from rendering empty when every scope flag is off.
        if (sees.Count == 0) sees.Add(Strings.ConsentSeesNothing);

        string decline = Strings.Format(Strings.ConsentDeclineBody, firm);
        // At most one extra sentence is appended. Work hours take precedence, and the chat
        // sentence is used only when work hours are off and chatOn is true.
        if (scope.WorkHours) decline += " " + Strings.Format(Strings.ConsentDeclineWork, Owner(owner));
        else if (chatOn) decline += " " + Strings.Format(Strings.ConsentDeclineChat, Owner(owner));
        return new(
            Title: Strings.ConsentTitle,
            Intro: Strings.Format(Strings.ConsentIntro, firm, name),
            IntroReview: Strings.Format(Strings.ConsentIntroReview, firm),
            SeesHeading: Strings.Format(Strings.ConsentSeesHeading, name),
            Sees: sees,
            SeesMore: Strings.Format(Strings.ConsentSeesMore, name),
            NeverHeading: Strings.ConsentNeverHeading,
            Never: [Strings.ConsentNeverKeys, Strings.ConsentNeverScreen, Strings.ConsentNeverContents, Strings.ConsentNeverPersonal],
            DeclineHeading: Strings.ConsentDeclineHeading,
            DeclineBody: decline,
            SmallPrint: Strings.Format(Strings.ConsentSmallPrint, name));
    }

    /// <summary>When something started: short, local, unambiguous (e.g. 1 Jul 2025, 2:30 PM).</summary>
    public static string When(System.DateTimeOffset at) => at.ToLocalTime().ToString("d MMM yyyy, h:mm tt");
}
