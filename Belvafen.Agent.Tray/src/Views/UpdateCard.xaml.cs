/*
 * Shows update progress from the model's update view and wires two buttons: one starts the update
 * through the model and the other opens the download link. Render must be called again after the
 * model changes, because nothing here refreshes by itself.
 */
using System.Windows;
using System.Windows.Controls;
using Belvafen.Agent.Tray.Resources;

namespace Belvafen.Agent.Tray.Views;

/// <summary>Update progress and its buttons.</summary>
public partial class UpdateCard : UserControl
{
	public UpdateCard() => InitializeComponent();

	public TrayModel? Model { get; set; }

	public void Render()
	{
		TrayModel? model = Model;
		if (model is null)
			return;
		Widget.UpdateView u = model.Update;
		// The card is shown only when the update view asks for it and the stage is App.
		Visibility = u.Show && model.Stage == Stage.App ? Visibility.Visible : Visibility.Collapsed;
		// When the card is hidden, the remaining fields keep their old values until the next
		// visible render.
		if (!u.Show)
			return;
		// While busy, the title shows the button's label instead of the update title.
		Title.Text = u.Busy ? u.Button : u.Title;
		Body.Text = u.Busy ? "You can keep working. Your times are saved."
			: u.Required ? u.Body + " Start day, breaks and End day keep working." : u.Body;
		Notes.Text = u.Notes is { } notes ? Strings.Format(Strings.UpdateWhatsNew, notes) : "";
		Notes.Visibility = u.Notes is not null && !u.Busy ? Visibility.Visible : Visibility.Collapsed;
		Bar.Visibility = u.Busy ? Visibility.Visible : Visibility.Collapsed;
		// The reason the last attempt stopped wins over a line left over from an earlier attempt.
		string? line = model.UpdateRefused ?? u.Progress;
		Progress.Text = line ?? "";
		Progress.Visibility = string.IsNullOrEmpty(line) ? Visibility.Collapsed : Visibility.Visible;
		Progress.SetResourceReference(TextBlock.ForegroundProperty,
			u.ProgressIsError || model.UpdateRefused is not null ? "Z.RedText" : "Z.Muted");
		UpdateButton.Content = u.Button;
		// The button is hidden while busy; its enabled state always comes from the view.
		UpdateButton.Visibility = u.ButtonVisible && !u.Busy ? Visibility.Visible : Visibility.Collapsed;
		UpdateButton.IsEnabled = u.ButtonEnabled;
		ManualButton.Content = Strings.UpdateManual;
		ManualButton.Visibility = u.ShowManual ? Visibility.Visible : Visibility.Collapsed;
	}

	private async void OnUpdate(object sender, RoutedEventArgs e)
	{
		TrayModel? model = Model;
		if (model is null)
			return;
		// Disabling at once stops a second click from starting another update; the next Render
		// sets IsEnabled from the view again.
		UpdateButton.IsEnabled = false;
		await model.StartUpdateAsync();
	}

	private void OnManual(object sender, RoutedEventArgs e)
	{
		string? url = Model?.Status?.DownloadUrl;
		// Nothing happens when the status or its URL is missing or empty.
		if (url is { Length: > 0 })
			TrayModel.OpenLink(url);
	}
}
