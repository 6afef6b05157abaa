/*
 * Lets the user pick one of the fixed ratings, add an optional note and queue them in the local
 * outbox. The constructor builds one button per entry in Choices, in the same order, so a button's
 * index in _buttons matches its index in Choices. Pick stores the rating and enables Send, and
 * Paint gives the matching button the primary style. Send queues the rating and trimmed note and
 * swaps the form for the thanks view. Only Cancel raises Closed, and Reset restores the blank
 * form.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Tray;

/// <summary>
/// The 0-10 satisfaction scale. It does not call out: the answer is queued in the outbox.
/// </summary>
public partial class FeedbackPanel : UserControl
{
    /// <summary>The scale, lowest first. The number is what is stored.</summary>
    public static readonly IReadOnlyList<(string Label, int Rating)> Choices = new[]
    {
        ("Poor", 2), ("Okay", 4), ("Good", 6), ("Great", 8), ("Love it", 10),
    };

    private readonly MessageOutbox _outbox = new();
    private readonly List<Button> _buttons = new();

    private int? _rating;

    /// <summary>Raised when the panel is dismissed, sent or not.</summary>
    public event EventHandler? Closed;

    public FeedbackPanel()
    {
        InitializeComponent();

        Scale.Columns = Choices.Count;
        foreach (var (label, rating) in Choices)
        {
            var button = new Button
            {
                Content = label,
                Height = 30,
                Margin = new Thickness(0, 0, _buttons.Count < Choices.Count - 1 ? 4 : 0, 0),
                Padding = new Thickness(2, 0, 2, 0),
                Style = (Style)FindResource("Belvafen.OutlineButton"),
            };
            AutomationProperties.SetName(button, $"{label} ({rating} out of 10)");
            // The foreach variable is new on each pass, so each button keeps its own rating.
            button.Click += (_, _) => Pick(rating);

            _buttons.Add(button);
            Scale.Children.Add(button);
        }
    }

    /// <summary>Back to a blank scale, for the next welcome.</summary>
    public void Reset()
    {
        // Clearing the rating also clears the highlight, because Paint then finds no matching
        // button.
        _rating = null;
        Message.Text = "";
        SendButton.IsEnabled = false;
        Form.Visibility = Visibility.Visible;
        Thanks.Visibility = Visibility.Collapsed;
        Paint();
    }

    private void Pick(int rating)
    {
        _rating = rating;
        SendButton.IsEnabled = true;
        Paint();
    }

    private void Paint()
    {
        for (int i = 0; i < _buttons.Count; i++)
        {
            // This compares by index, so it depends on _buttons and Choices being in the same
            // order. A null rating matches no choice.
            var picked = Choices[i].Rating == _rating;
            _buttons[i].Style = (Style)FindResource(picked ? "Belvafen.PrimaryButton" : "Belvafen.OutlineButton");
        }
    }

    private void OnSend(object sender, RoutedEventArgs e)
    {
        // Stops a send that has no rating, even though the Send button is normally disabled until
        // a pick is made.
        if (_rating is not { } rating)
        {
            return;
        }

        // The note is trimmed, so one made only of spaces is queued as an empty string.
        _outbox.AppendFeedback(rating, Message.Text.Trim());

        Form.Visibility = Visibility.Collapsed;
        Thanks.Visibility = Visibility.Visible;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Closed?.Invoke(this, EventArgs.Empty);
}
