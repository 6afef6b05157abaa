/*
 * Builds the tray's WPF elements in code: text, stroked glyphs, tiles, cards, buttons, list rows,
 * pills, chips and circular avatars. Most colors are bound by resource key through
 * SetResourceReference, so they follow later changes to those resources. Inputs keeps text boxes
 * across renders so the same box, with what was typed into it, is reused, and detaches each box
 * from its old parent before handing it out again. Avatar tries a decoded photo, then a library
 * drawing, then an initials badge. Photo decoding is remembered for the last picture only, and
 * library geometries are cached by their path string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Belvafen.Agent.Tray.Widget;
using Path = System.Windows.Shapes.Path;

namespace Belvafen.Agent.Tray.Views;

internal static class Inputs
{
	// Text fields kept between renders, keyed by what the field is. Detached instead of
	// disposed — see Detach.
	private static readonly Dictionary<string, TextBox> Boxes = new(StringComparer.Ordinal);

	/// <summary>
	/// Calls make only the first time a key is seen; later calls return the stored box and ignore
	/// make. The box is always detached first, so the caller can add it to a new container straight
	/// away.
	/// </summary>
	public static TextBox Keep(string key, Func<TextBox> make)
	{
		if (!Boxes.TryGetValue(key, out TextBox? box))
			Boxes[key] = box = make();
		Detach(box);
		return box;
	}

	/// <summary>
	/// Only forgets the box, without detaching it, so the next Keep for this key builds a fresh
	/// one.
	/// </summary>
	public static void Drop(string key) => Boxes.Remove(key);

	// A field can be parked in a container by the card that used to show it; taking it
	// back without removing it from there throws. These all offer children by remove.
	public static void Detach(FrameworkElement el)
	{
		// Parents of any other kind are left as they are, and a box with no parent passes through
		// unchanged.
		switch (el.Parent)
		{
			case Panel p:
				p.Children.Remove(el);
				break;
			case Decorator d:
				d.Child = null;
				break;
			case ContentControl c:
				c.Content = null;
				break;
		}
	}
}

internal static class Ui
{
	/// <summary>
	/// Binds the property to the resource rather than copying its current value, so the element
	/// follows later changes to that resource; returns el so calls can be chained.
	/// </summary>
	public static T Res<T>(this T el, DependencyProperty prop, string key) where T : FrameworkElement
	{
		el.SetResourceReference(prop, key);
		return el;
	}

	/// <summary>
	/// Reads the resource once instead of binding it, and falls back to gray when there is no
	/// application, the key is missing, or the resource is not a Brush.
	/// </summary>
	public static Brush B(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;

	public static TextBlock Text(string text, double size = 13.5, FontWeight? weight = null, string fg = "Z.Ink",
		bool wrap = false, bool trim = false, bool italic = false)
	{
		TextBlock t = new()
		{
			Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal,
			FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
		};
		// fg is a resource key, not a color value.
		t.SetResourceReference(TextBlock.ForegroundProperty, fg);
		if (wrap)
		{
			t.TextWrapping = TextWrapping.Wrap;
			// Line height is the font size times 1.45, rounded; the default 13.5 gives 19.575,
			// which rounds to 20.
			t.LineHeight = Math.Round(size * 1.45);
		}
		if (trim)
			t.TextTrimming = TextTrimming.CharacterEllipsis;
		return t;
	}

	/// <summary>
	/// Replaces any existing margin, with side applied equally to the left and right.
	/// </summary>
	public static TextBlock Centered(this TextBlock t, double side = 0)
	{
		t.VerticalAlignment = VerticalAlignment.Center;
		t.Margin = new(side, 0, side, 0);
		return t;
	}

	/// <summary>
	/// Path data is drawn on a 24 by 24 canvas and the Viewbox scales it to size. Only the stroke
	/// is set, so shapes are outlined and never filled. It is not hit-testable, so clicks reach the
	/// control underneath, and Geometry.Parse throws on malformed data.
	/// </summary>
	public static FrameworkElement Glyph(string data, double size, string strokeKey = "Z.Ink3", double thickness = 2) =>
		new Viewbox
		{
			Width = size, Height = size, IsHitTestVisible = false,
			Child = new Canvas
			{
				Width = 24, Height = 24,
				Children =
				{
					new Path
					{
						Data = Geometry.Parse(data), StrokeThickness = thickness,
						StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
						StrokeLineJoin = PenLineJoin.Round,
					}.Res<Path>(Shape.StrokeProperty, strokeKey),
				},
			},
		};

	/// <summary>
	/// The icon stroke is 2.1, slightly heavier than the Glyph default of 2.
	/// </summary>
	public static Border Tile(string icon, double size, string bgKey, string fgKey, double radius = 9,
		double iconSize = 16) =>
		new Border
		{
			Width = size, Height = size, CornerRadius = new(radius),
			Child = Glyph(icon, iconSize, fgKey, 2.1),
		}.Res<Border>(Border.BackgroundProperty, bgKey);

	public static Border Card(UIElement child, double radius = 12, Thickness? padding = null) =>
		new Border
		{
			CornerRadius = new(radius), BorderThickness = new(1), Child = child,
			Padding = padding ?? new(0), SnapsToDevicePixels = true,
		}
			.Res<Border>(Border.BackgroundProperty, "Z.Surface")
			.Res<Border>(Border.BorderBrushProperty, "Z.Line");

	/// <summary>
	/// FindResource throws if the style key is absent. aria, when given, becomes the accessible
	/// name read by assistive tools.
	/// </summary>
	public static Button Button(object content, string style, Action run, string? aria = null)
	{
		Button button = new() { Content = content, Style = (Style)Application.Current.FindResource(style) };
		button.Click += (_, _) => run();
		if (aria != null)
			AutomationProperties.SetName(button, aria);
		return button;
	}

	/// <summary>
	/// Three columns: lead and trail size to their content and the title block takes the rest. The
	/// accessible name defaults to the title alone, or to title and sub joined by ". ".
	/// </summary>
	public static Button ListRow(UIElement? lead, string title, string? sub, Action run, string trail = "›",
		string? aria = null)
	{
		Grid row = new()
		{
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition(),
				new ColumnDefinition { Width = GridLength.Auto },
			},
		};
		if (lead != null)
		{
			if (lead is FrameworkElement f)
			{
				// Overwrites whatever margin the caller gave lead, to keep a fixed 12-unit gap
				// before the text.
				f.Margin = new(0, 0, 12, 0);
				f.VerticalAlignment = VerticalAlignment.Center;
			}
			row.Children.Add(lead);
		}

		StackPanel copy = new() { VerticalAlignment = VerticalAlignment.Center };
		copy.Children.Add(Text(title, weight: FontWeights.SemiBold, trim: true));
		if (!string.IsNullOrEmpty(sub))
			copy.Children.Add(Text(sub!, 12, fg: "Z.Muted", trim: true));
		Grid.SetColumn(copy, 1);
		row.Children.Add(copy);

		TextBlock chev = Text(trail, 18, fg: "Z.Muted");
		chev.Margin = new(8, 0, 0, 0);
		chev.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(chev, 2);
		row.Children.Add(chev);
		return Button(row, "Z.ListItem", run, aria ?? (string.IsNullOrEmpty(sub) ? title : title + ". " + sub));
	}

	/// <summary>
	/// Clears the border of the last child only when that child is a Control, as ListRow's buttons
	/// are. An empty panel, or a last child that is not a Control, is left unchanged.
	/// </summary>
	public static void EndList(Panel list)
	{
		if (list.Children.Count > 0 && list.Children[^1] is Control last)
			last.BorderThickness = new(0);
	}

	public static Ellipse Dot(double size, string key) =>
		new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center }
			.Res<Ellipse>(Shape.FillProperty, key);

	public static Border Pill(string text, string bgKey, string fgKey, double size = 12,
		FontWeight? weight = null) =>
		new Border
		{
			CornerRadius = new(6), Padding = new(7, 1, 7, 1), VerticalAlignment = VerticalAlignment.Center,
			Child = Text(text, size, weight ?? FontWeights.SemiBold, fgKey),
		}.Res<Border>(Border.BackgroundProperty, bgKey);

	// The circular picture: a photo, a cartoon from the built-in library, or initials.
	public static FrameworkElement Avatar(PictureView? picture, string initials, double size,
		string initialsBg = "#F5F5F5")
	{
		// A photo that fails to decode does not stop here; it falls through to the library and
		// initials checks.
		if (picture is { IsPhoto: true } && Photo(picture) is { } photo)
		{
			Ellipse circle = new()
			{
				Width = size, Height = size, Fill = new ImageBrush(photo) { Stretch = Stretch.UniformToFill },
			};
			return Ringed(circle, size);
		}

		if (picture is { IsAvatar: true } && AvatarLibrary.Find(picture.Key) is { } avatar)
			return Ringed(Art(avatar, size), size);

		// initialsBg must be a color string that ColorConverter can parse, otherwise this throws.
		Color bg = (Color)ColorConverter.ConvertFromString(initialsBg)!;
		// With no initials, the app mark image fills 56% of the circle instead.
		if (initials.Length == 0)
		{
			Image mark = new Image
			{
				Width = size * 0.56, Height = size * 0.56, Stretch = Stretch.Uniform,
				HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			}.Res<Image>(Image.SourceProperty, "Z.Mark");
			RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
			return new Border
			{
				Width = size, Height = size, CornerRadius = new(size / 2), Background = new SolidColorBrush(bg),
				Child = mark,
			};
		}

		return new Border
		{
			Width = size, Height = size, CornerRadius = new(size / 2), Background = new SolidColorBrush(bg),
			Child = new TextBlock
			{
				Text = initials, FontWeight = FontWeights.ExtraBold, FontSize = Math.Max(10, Math.Round(size * 0.36)),
				Foreground = new SolidColorBrush(Color.FromRgb(20, 18, 16)),
				HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			},
		};
	}

	/// <summary>
	/// Lays a ring on top of the picture, 1.5 thick at 40 and above and 1 below. The ring ignores
	/// hits so clicks reach the picture.
	/// </summary>
	private static FrameworkElement Ringed(FrameworkElement picture, double size)
	{
		Ellipse border = new Ellipse
		{
			Width = size, Height = size, StrokeThickness = size >= 40 ? 1.5 : 1, IsHitTestVisible = false,
		}.Res<Ellipse>(Shape.StrokeProperty, "Z.Line");
		return new Grid { Width = size, Height = size, Children = { picture, border } };
	}

	// A drawing from AvatarLibrary, clipped to a circle.
	public static FrameworkElement Art(LibraryAvatar avatar, double size)
	{
		// Draws in the library's own ViewSize units and clips to the inscribed circle; the Viewbox
		// then scales the whole drawing to size.
		double unit = AvatarLibrary.ViewSize;
		Canvas canvas = new() { Width = unit, Height = unit };
		canvas.Clip = new EllipseGeometry(new(unit / 2, unit / 2), unit / 2, unit / 2);
		canvas.Children.Add(new Rectangle { Width = unit, Height = unit, Fill = Hex(avatar.Bg) });
		foreach ((string data, string color) in avatar.Paths)
			canvas.Children.Add(new Path { Data = PathGeometry(data), Fill = Hex(color) });
		return new Viewbox { Width = size, Height = size, Child = canvas };
	}

	/// <summary>
	/// Grows by one entry per distinct path string and is never cleared. Entries are frozen, so one
	/// geometry can be shared by many elements.
	/// </summary>
	private static readonly Dictionary<string, Geometry> Shapes = [];

	private static Geometry PathGeometry(string data)
	{
		if (!Shapes.TryGetValue(data, out Geometry? shape))
		{
			shape = Geometry.Parse(data);
			shape.Freeze();
			Shapes[data] = shape;
		}
		return shape;
	}

	// Kept between renders: a card is rebuilt on every tick and an avatar is asked for on
	// every one of them; decoding the file again each time shows it flash.
	private static (string Key, BitmapSource Image)? _lastPhoto;

	private static BitmapSource? Photo(PictureView picture)
	{
		// In-memory bytes are keyed by their length plus the first 16 hex characters of their
		// SHA-256, and files by their path. Only one entry is kept, so alternating between two
		// photos decodes on every call.
		string key = picture.Jpeg is { } bytes
			? "mem:" + bytes.Length + ":" + Convert.ToHexString(SHA256.HashData(bytes))[..16]
			: "file:" + picture.File;
		if (_lastPhoto is { } cached && cached.Key == key)
			return cached.Image;

		try
		{
			BitmapImage image = new();
			image.BeginInit();
			// OnLoad reads the whole image during EndInit, so neither the stream nor the file is
			// held open afterwards.
			image.CacheOption = BitmapCacheOption.OnLoad;
			if (picture.Jpeg is { } camera)
				image.StreamSource = new MemoryStream(camera);
			else if (File.Exists(picture.File))
			{
				// Makes WPF read the file again instead of reusing its own cached copy for the
				// same URI.
				image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
				image.UriSource = new(picture.File);
			}
			else
				return null;
			image.EndInit();
			// Freezing lets the decoded image be shared and reused across rebuilt cards.
			image.Freeze();
			_lastPhoto = (key, image);
			return image;
		}
		catch (Exception)
		{
			// Any decode failure gives null without caching, and Avatar falls back to the next
			// kind of picture.
			return null;
		}
	}

	public static SolidColorBrush Hex(string hex)
	{
		// Throws on a string ColorConverter cannot parse. The brush is frozen, so it can be shared
		// freely.
		SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(hex)!);
		brush.Freeze();
		return brush;
	}

	public static ToggleButton Chip(string label, bool on, Action pick, string style = "Z.Chip")
	{
		ToggleButton button = new()
		{
			Content = label, IsChecked = on, Style = (Style)Application.Current.FindResource(style),
		};
		// pick runs on every toggle in either direction and is not told the new state. IsChecked
		// is set before these handlers are attached, so building the chip does not call pick.
		button.Checked += (_, _) => pick();
		button.Unchecked += (_, _) => pick();
		AutomationProperties.SetName(button, label);
		return button;
	}

	// One small vector icon per word of a setting or feature — outlined, drawn in the
	// same ink as the text beside it (see Glyph).
	public static class Icon
	{
		public const string Home = "M3 11 12 4l9 7v9H5v-9M10 20v-5h4v5";
		public const string Chat = "M21 12a8 8 0 0 1-11.6 7.1L4 20l1-4.6A8 8 0 1 1 21 12z";
		public const string Tasks = "M4 5a1 1 0 0 1 1-1h14a1 1 0 0 1 1 1v14a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1zM8.5 12.5l2.5 2.5 4.5-5";
		public const string Me = "M12 12a4 4 0 1 0 0-8 4 4 0 0 0 0 8zM4 21a8 8 0 0 1 16 0";
		public const string Time = "M12 7v5l3 2M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18z";
		public const string Privacy = "M12 3 4 6v6c0 5 3.5 8 8 9 4.5-1 8-4 8-9V6z";
		public const string Feedback = "M4 4h16v12H8l-4 4z";
		public const string Issue = "M12 3 2 20h20zM12 10v4M12 17h.01";
		public const string Dock = "M5 4h14a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2zM8 15h8";
		public const string Bell = "M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9M10.3 21a1.9 1.9 0 0 0 3.4 0";
		public const string Gear = "M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM19.4 15a1.7 1.7 0 0 0 .3 1.8l.1.1a2 2 0 1 1-2.8 2.8l-.1-.1a1.7 1.7 0 0 0-2.9 1.2V21a2 2 0 1 1-4 0v-.1a1.7 1.7 0 0 0-2.9-1.2l-.1.1a2 2 0 1 1-2.8-2.8l.1-.1a1.7 1.7 0 0 0-1.2-2.9H3a2 2 0 1 1 0-4h.1a1.7 1.7 0 0 0 1.2-2.9l-.1-.1a2 2 0 1 1 2.8-2.8l.1.1a1.7 1.7 0 0 0 2.9-1.2V3a2 2 0 1 1 4 0v.1a1.7 1.7 0 0 0 2.9 1.2l.1-.1a2 2 0 1 1 2.8 2.8l-.1.1a1.7 1.7 0 0 0 1.2 2.9H21a2 2 0 1 1 0 4h-.1a1.7 1.7 0 0 0-1.5 1z";
		public const string Help = "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM9.1 9a3 3 0 0 1 5.8 1c0 2-3 3-3 3M12 17h.01";
		public const string Check = "M20 6 9 17l-5-5";
		public const string TaskTick = "M4 4h16v16H4zM8.5 12.5l2.5 2.5 4.5-5";
		// a chevron pointing down
		public const string Chevron = "m6 9 6 6 6-6";
		// a reply arrow
		public const string Reply = "M9 14 4 9l5-5M4 9h10.5a5.5 5.5 0 0 1 0 11H11";
		public const string Send = "M22 2 11 13M22 2l-7 20-4-9-9-4z";
		public const string Clip = "m21 11-8.6 8.6a5 5 0 0 1-7-7l8.6-8.6a3.3 3.3 0 0 1 4.7 4.7l-8.6 8.6a1.7 1.7 0 0 1-2.4-2.4L15 7.6";
		public const string Calendar = "M8 2v4M16 2v4M3 10h18M5 4h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z";
		public const string Person = "M12 12a4 4 0 1 0 0-8 4 4 0 0 0 0 8zM4 21a8 8 0 0 1 16 0";
		public const string Camera = "M4 8h3l2-3h6l2 3h3v11H4zM12 9.5a3.5 3.5 0 1 0 0 7 3.5 3.5 0 0 0 0-7z";
		public const string Upload = "M12 16V4M7 9l5-5 5 5M4 16v3a1 1 0 0 0 1 1h14a1 1 0 0 0 1-1v-3";
		public const string Monitor = "M5 4h14a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2zM8 20h8M12 16v4";
		public const string Removed = "M3 4h18v12H3zM8 20h8M12 16v4M9 8l6 4M15 8l-6 4";
	}
}
