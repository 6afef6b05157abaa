using System.Collections.Generic;
using Belvafen.Agent.Core.Work;
namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// The consent notice as the person sees it. Built by ConsentText from the monitoring scope.
/// </summary>
public sealed record ConsentNoticeView(string Title, string Intro, string IntroReview, string SeesHeading, IReadOnlyList<string> Sees, string SeesMore, string NeverHeading, IReadOnlyList<string> Never, string DeclineHeading, string DeclineBody, string SmallPrint);
