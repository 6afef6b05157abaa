using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Belvafen.Agent.Core.Tasks;

namespace Belvafen.Agent.Tray.Views;

/// <summary>
/// A task card: one action unit. It shows the status pill, due date and
/// priority, the task title, a plain-language line on what happened and what
/// is next, the journey bar, the people involved, the chat entry and the first
/// available action. Thread cards also carry the chat footer with an inline
/// reply box.
/// </summary>
internal static class TaskCardV2
{
    /// <summary>Thread cards are capped at this width.</summary>
    public const double ThreadCardWidth = 300;

    public static FrameworkElement Build(TaskItem it, TrayModel m, bool thread = false)
    {
        var t    = it.Task;
        var ctx  = it.Ctx;
        var ev   = TeamTaskEngine.Happen(t, ctx);
        var pill = TeamTaskEngine.Pill(t, ctx);
        var due  = TeamTaskEngine.Due(t, ctx);
        // The verdict edge is the task's own situation — nothing is invented.
        // A task nobody has started is still, plainly, "to do": blue.
        var tone = ev.Tone == TaskTone.Neutral && pill.Tone == TaskTone.Needs ? TaskTone.Needs : ev.Tone;
        // The user's own unfinished tasks always take the orange edge, whatever the verdict tone.
        // Once such a task is finished, it falls back to the verdict tone.
        if (it.Own && !TeamTaskEngine.IsFinished(t)) tone = TaskTone.Work;

        var inner = new StackPanel { Margin = new Thickness(13, 10, 10, 10) };

        // Top line: the pill, due date and priority.
        var top = new WrapPanel();
        // The helper skips null elements, so a pill or due badge that returns nothing leaves no
        // gap.
        void AddToTop(FrameworkElement? el) { if (el == null) return; el.Margin = new Thickness(0, 0, 6, 3); top.Children.Add(el); }
        AddToTop(Tv.Pill(pill.Label, pill.Tone, 12));
        AddToTop(Tv.Due(due, false, true));
        if (string.Equals(t.Priority, "high", System.StringComparison.OrdinalIgnoreCase)) AddToTop(Tv.High(true));
        inner.Children.Add(top);

        // Title.
        var title = Ui.Text(t.Title, 13.5, FontWeights.SemiBold, "Z.Ink", true);
        title.Margin = new Thickness(0, 4, 0, 7);
        inner.Children.Add(title);

        // The verdict: what happened and what is next, in words.
        inner.Children.Add(Tv.Say(TeamTaskEngine.CardLine(t, ctx), tone, true, 12));

        // Own tasks skip the journey bar.
        if (!it.Own)
        {
            var journey = Tv.JourneyBar(TeamTaskEngine.Journey(t, ctx));
            journey.Margin = new Thickness(0, 7, 0, 0);
            inner.Children.Add(journey);
        }

        // Slim bottom row, ONLY when it has content: the people involved,
        // the chat entry and the single action button.
        var bottom = new Grid { Margin = new Thickness(0, 5, 0, -2) };
        bottom.ColumnDefinitions.Add(new ColumnDefinition());
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var people = TeamTaskEngine.People(t, ctx);
        // Only show the people when there are several — a card about one
        // person showing a face-pile of that one person adds nothing.
        if (people.Count > 1)
        {
            var peopleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Initials are derived here and passed already resolved.
            peopleRow.Children.Add(Tv.Faces(people.Select(p => TeamTaskEngine.Initials(p.Name)).ToList(), 22));
            // Up to three people are listed by first name. Beyond three, a count is shown instead,
            // for example "5 people".
            var by = Ui.Text(people.Count > 3 ? $"{people.Count} people" : TeamTaskEngine.List(people.Select(p => p.Name.Split(' ')[0])), 11.5, null, "Z.Muted");
            by.Margin = new Thickness(6, 0, 0, 0);
            by.VerticalAlignment = VerticalAlignment.Center;
            peopleRow.Children.Add(by);
            bottom.Children.Add(peopleRow);
        }

        // Thread cards carry the chat in their footer; everywhere else the
        // chat count is shown here.
        var key = it.Key;
        // Own cards have no chat entry, and thread cards show the chat in their footer instead, so
        // the count appears only on other people's non-thread cards.
        if (!it.Own && !thread)
        {
            var (count, unread, _, _, _) = m.TaskChatSummary(it);
            var chatBtn = Tv.ChatCount(count, unread, () => m.OpenPanel(key, "chat"));
            Grid.SetColumn(chatBtn, 1);
            bottom.Children.Add(chatBtn);
        }

        // The first button of what is happening is the single next move.
        var btn = ev.Buttons.FirstOrDefault();
        if (btn != null)
        {
            var actBtn = Tv.Btn(btn.Label, btn.Primary, () => m.RunTaskAct(it, btn.Act),
                btn.Label + ": " + t.Title, false, true);
            actBtn.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(actBtn, 2);
            bottom.Children.Add(actBtn);
        }
        // An empty bottom row is left out entirely, so it adds no margin to a card with nothing to
        // show there.
        if (bottom.Children.Count > 0) inner.Children.Add(bottom);

        var content = new StackPanel();
        content.Children.Add(inner);
        // The footer is added only to thread cards for tasks that are not the user's own, which
        // matches the chat count rule above.
        if (thread && !it.Own) content.Children.Add(Footer(it, m));

        var card = Tv.EdgeCard(content, tone, 12);
        card.Cursor = Cursors.Hand;
        // The card handles the mouse-up only when no inner control took the click, so the chat
        // count, action button and reply box each keep their own behaviour.
        card.MouseLeftButtonUp += (_, e) =>
        {
            // A click that began on a button or a text box belongs to it, not to the card behind it.
            if (OnControl(e.OriginalSource as DependencyObject, card)) return;
            m.OpenPanel(key, thread ? "chat" : "overview");
            e.Handled = true;
        };
        card.MouseEnter += (_, _) => card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Z.Line2");
        card.MouseLeave += (_, _) => card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Z.Line");
        // The screen-reader name uses the same verdict line as the visible text, so both stay in
        // step.
        AutomationProperties.SetName(card, $"{t.Title}. {pill.Label}. {TeamTaskEngine.CardLine(t, ctx)}");
        if (!thread) return card;

        var row = new Grid();
        // The star column is capped at ThreadCardWidth, and the auto column takes up the leftover
        // width, so a thread card never grows past 300.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = ThreadCardWidth });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(card);
        return row;
    }

    /// <summary>True if the event started on a button or a text box rather than the card itself.</summary>
    private static bool OnControl(DependencyObject? d, DependencyObject card)
    {
        // Walks up from the clicked element, taking the visual parent for visuals and the logical
        // parent otherwise, so that a click landing on a text element inside a button (a Run,
        // which is not a Visual) still finds the button. The walk stops at the card, so controls
        // outside it never count.
        for (var o = d; o != null && o != card; o = o is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
            if (o is System.Windows.Controls.Primitives.ButtonBase || o is System.Windows.Controls.TextBox) return true;
        return false;
    }

    /// <summary>
    /// Sends whatever is in a card's inline reply box, reading the box at the
    /// moment of sending.
    /// </summary>
    private static void SendFrom(System.Windows.Controls.TextBox box, TrayModel m, int key)
    {
        var text = box.Text;
        if (string.IsNullOrWhiteSpace(text)) return;
        // The task is looked up again by key at send time, since the item the card was built from
        // may be gone by then. Nothing is sent, and the box keeps its text, when the task no
        // longer exists.
        var task = m.Item(key);
        if (task == null) return;
        // The box is cleared before the reply goes out, so a second Enter during the send finds it
        // empty and does not post the same text twice.
        box.Text = "";
        m.ReplyOnCard(task, text);
    }

    /// <summary>
    /// The thread footer: the "who · last reply" line, the reply count with
    /// what is new, then an inline reply box that sends on Enter without
    /// opening the chat.
    /// </summary>
    private static FrameworkElement Footer(TaskItem it, TrayModel m)
    {
        var key = it.Key;
        var summary = m.TaskChatSummary(it);
        var footer = new StackPanel { Margin = new Thickness(0) };
        footer.SetResourceReference(Panel.BackgroundProperty, "Z.Surface2");
        footer.Children.Add(Ui.Res<Border>(new Border { Height = 1 }, Border.BackgroundProperty, "Z.Line"));
        var body = new StackPanel { Margin = new Thickness(13, 8, 10, 9) };

        // The live line — who said what latest.
        if (summary.Last is { } lastTxt && lastTxt.Length > 0)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A last reply from the owner shows the owner's full name's initials on the inverted
            // face, falling back to the name as given when no status is known. "You" is mapped to
            // the user's own name, so the initials are the user's and not "Y".
            Border face = summary.LastWho == m.OwnerFirstStart
                ? Tv.Face(TeamTaskEngine.Initials(m.Status?.OwnerName ?? summary.LastWho), 22, "Z.Inv", "Z.OnInv")
                : Tv.Face(TeamTaskEngine.Initials(summary.LastWho == "You" ? m.MyName : summary.LastWho), 22, "Z.Fill", "Z.Ink2");
            face.Margin = new Thickness(0, 0, 8, 0);
            grid.Children.Add(face);
            var line = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            line.Inlines.Add(new System.Windows.Documents.Run(summary.LastWho + " ") { FontWeight = FontWeights.Bold });
            line.Inlines.Add(new System.Windows.Documents.Run(lastTxt));
            line.SetResourceReference(TextBlock.ForegroundProperty, "Z.Ink");
            Grid.SetColumn(line, 1);
            grid.Children.Add(line);
            if (summary.LastAt is { } at)
            {
                var when = Ui.Text(TeamTaskEngine.Clock(at), 11, null, "Z.Muted");
                when.Margin = new Thickness(8, 0, 0, 0);
                when.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(when, 2);
                grid.Children.Add(when);
            }
            body.Children.Add(Tv.Bare(grid, () => m.OpenPanel(key, "chat"),
                "Open the task chat. Last reply: " + summary.Last));
        }

        // The count row — a second, clickable way in.
        var count = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        count.ColumnDefinitions.Add(new ColumnDefinition());
        count.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var countLeft = new StackPanel { Orientation = Orientation.Horizontal };
        if (summary.Unread > 0) { var dot = Ui.Dot(7, "Z.Orange"); dot.Margin = new Thickness(0, 0, 6, 0); countLeft.Children.Add(dot); }
        countLeft.Children.Add(Ui.Glyph("M21 12a8 8 0 0 1-11.5 7.2L4 20l1-4.5A8 8 0 1 1 21 12Z", 13, "Z.Ink2"));
        // Zero replies reads "No replies yet". Otherwise the label gives the count, with the "new"
        // part only when some replies are unread, for example "3 replies · 1 new".
        var label = summary.Count == 0 ? "No replies yet"
            : $"{summary.Count} {(summary.Count == 1 ? "reply" : "replies")}" + (summary.Unread > 0 ? $" · {summary.Unread} new" : "");
        var countText = Ui.Text(label, 13, null, "Z.Ink");
        countText.Margin = new Thickness(6, 0, 0, 0);
        countLeft.Children.Add(countText);
        count.Children.Add(Tv.Bare(countLeft, () => m.OpenPanel(key, "chat"), label));
        var open = Tv.Bare(Ui.Text("Open task chat", 13, null, "Z.Ink"), () => m.OpenPanel(key, "chat"), "Open task chat");
        Grid.SetColumn(open, 1);
        count.Children.Add(open);
        body.Children.Add(count);

        var entry = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        entry.ColumnDefinitions.Add(new ColumnDefinition());
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The reply box is kept per task key, so a rebuilt card gets the same box back with its
        // half-typed text. For that reason the key handler is wired only inside the factory, and
        // it is attached once per box, not on every rebuild.
        var box = Inputs.Keep("card-reply:" + key, () =>
        {
            var tb = Tv.Field("Reply to this task…", false);
            tb.MinHeight = 36;
            tb.FontSize = 12.5;
            tb.Padding = new Thickness(10, 0, 44, 0);
            // PreviewKeyDown runs before the text box handles the key. Marking Enter as handled
            // keeps it from reaching the box, so sending never also inserts a line break or lets
            // the card behind it react.
            tb.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; SendFrom(tb, m, key); } };
            return tb;
        });
        entry.Children.Add(box);
        // The orange send button sits over the right end of the reply box.
        var add = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
            Child = Ui.Glyph("M5 12h14M13 6l6 6-6 6", 15, "Z.OnOrange", 2.4) };
        // The button reads the kept box when it is clicked, not the text at build time, so it
        // sends whatever is typed at that moment.
        var sendBtn = Tv.Bare(Ui.Res<Border>(add, Border.BackgroundProperty, "Z.Orange"), () => SendFrom(box, m, key), "Send reply");
        sendBtn.HorizontalAlignment = HorizontalAlignment.Right;
        sendBtn.VerticalAlignment = VerticalAlignment.Center;
        sendBtn.Margin = new Thickness(0, 0, 4, 0);
        entry.Children.Add(sendBtn);
        body.Children.Add(entry);

        footer.Children.Add(body);
        return footer;
    }
}
