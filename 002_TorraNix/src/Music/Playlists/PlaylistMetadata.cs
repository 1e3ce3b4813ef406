/*
 * Reads a playlist file from disk and sums it up: it counts the song rows it can parse, adds up
 * their sizes and durations, and collects each distinct artist and genre. The constructor stores
 * the manager and path and then loads at once, so every summary field is filled when construction
 * returns. Two builders turn this summary into WPF rows. A static one makes the row of column
 * titles, and an instance one makes a row for one playlist with a button that runs a given action.
 * Both use the same seven-column grid so the titles line up with the values.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace TorraNix.Music.Playlists {
	public class PlaylistMetadata {
		public string path;
		public string name;
		public List<string> artists;
		public List<string> genres;
		public int songCount;
		public long sizeBytes;
		/// <summary>
		/// Sum of the duration field of each parsed song; GetHeader reads this total as
		/// milliseconds.
		/// </summary>
		public long time;

		/// <summary>
		/// Kept so GetHeader can reach pm.main to look up styles and brushes.
		/// </summary>
		public PlaylistManager pm;

		public PlaylistMetadata(PlaylistManager pm, string path) {
			this.pm = pm;
			this.path = path;

			// Any exception from reading or parsing the file comes out of this constructor, so no
			// half-built instance is returned.
			LoadFromDisk();
		}

		/// <summary>
		/// time, songCount and sizeBytes are only added to here and never reset, while the artist
		/// and genre lists are created fresh on each call.
		/// </summary>
		void LoadFromDisk() {
			string[] lines = File.ReadAllLines(path);

			name = util.GetPlaylistNameFromPath(path);
			artists = new List<string>();
			genres = new List<string>();
			for (int i = 3; i < lines.Length; i += 2) {
				// Takes the third '|'-separated field and splits it on tabs; a line with fewer
				// than two '|' characters throws IndexOutOfRangeException here.
				string[] songData = lines[i].Split('|')[2].Split('\t');

				//If the song data contains at least the minimum number of elements, parse it for valid song data
				if (songData.Length >= 9) {
					string extension = songData[0];
					// int.Parse and long.Parse throw FormatException on non-numeric text, which
					// stops the whole load rather than skipping the row.
					int bitRateKbps = int.Parse(songData[1]);
					long fileSize = long.Parse(songData[2]);
					string title = songData[3];
					string artist = songData[4];
					string genre = songData[5];
					string album = songData[6];
					int albumOrder = int.Parse(songData[7]);
					long duration = long.Parse(songData[8]);

					// Contains uses exact, case-sensitive matching, and the list keeps artists in
					// the order they first appear.
					if (!artists.Contains(artist)) {
						artists.Add(artist);
					}

					if (!genres.Contains(genre)) {
						genres.Add(genre);
					}

					// Only rows with at least nine fields reach this point, so rows that are too
					// short add nothing to any total.
					time += duration;
					songCount += 1;
					sizeBytes += fileSize;
				}
			}
		}

		/// <summary>
		/// Static because the titles do not depend on any playlist. It gets resources from
		/// Application.Current.MainWindow, so it must run on the UI thread after a MainWindow
		/// exists, or the cast throws.
		/// </summary>
		public static UIElement GetHeaderHeader() {
			MainWindow main = (MainWindow)Application.Current.MainWindow;

			//The border wrapping the elements
			Border border = new Border() {
				BorderThickness = new Thickness(0, 0, 0, 1),
				Margin = new Thickness(0, 0, 0, 10),
				BorderBrush = main.FindResource("GreyBrush") as Brush
			};

			//The grid containing elements
			Grid grid = new Grid();
			grid.VerticalAlignment = VerticalAlignment.Top;
			grid.HorizontalAlignment = HorizontalAlignment.Stretch;
			grid.Margin = new Thickness(10, 0, 10, 0);
			border.Child = grid;

			ColumnDefinition col1 = new ColumnDefinition();
			col1.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col1);

			ColumnDefinition col2 = new ColumnDefinition();
			col2.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col2);

			ColumnDefinition col3 = new ColumnDefinition();
			col3.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col3);

			ColumnDefinition col4 = new ColumnDefinition();
			col4.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col4);

			ColumnDefinition col5 = new ColumnDefinition();
			col5.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col5);

			ColumnDefinition col6 = new ColumnDefinition();
			col6.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col6);

			ColumnDefinition col7 = new ColumnDefinition();
			col7.Width = new GridLength(1, GridUnitType.Auto);
			// The seventh column sizes to its content, which holds the action button in GetHeader
			// rows, while the first six share the remaining width equally.
			grid.ColumnDefinitions.Add(col7);

			//The textBlock for the playlist
			TextBlock playlistText = new TextBlock();
			playlistText.Text = "Playlist Name";
			playlistText.Style = main.FindResource("TextBlockH2Left") as Style;
			playlistText.Margin = new Thickness(10, 0, 10, 0);
			Grid.SetColumn(playlistText, 0);
			grid.Children.Add(playlistText);

			//The textBlock for the song count
			TextBlock songsText = new TextBlock();
			songsText.Margin = new Thickness(10, 0, 10, 0);
			songsText.Text = "Songs";
			songsText.Style = main.FindResource("TextBlockH2Left") as Style;
			Grid.SetColumn(songsText, 1);
			grid.Children.Add(songsText);

			//The textBlock for artists
			TextBlock artistsText = new TextBlock();
			artistsText.Margin = new Thickness(10, 0, 10, 0);
			artistsText.Text = "Artists";
			artistsText.Style = main.FindResource("TextBlockH2Left") as Style;
			Grid.SetColumn(artistsText, 2);
			grid.Children.Add(artistsText);

			//The textBlock for genres
			TextBlock genresText = new TextBlock();
			genresText.Margin = new Thickness(10, 0, 10, 0);
			genresText.Text = "Genres";
			genresText.Style = main.FindResource("TextBlockH2Left") as Style;
			Grid.SetColumn(genresText, 3);
			grid.Children.Add(genresText);

			//The textBlock for duration
			TextBlock durationText = new TextBlock();
			durationText.Margin = new Thickness(10, 0, 10, 0);
			durationText.Text = "Duration";
			durationText.Style = main.FindResource("TextBlockH2Left") as Style;
			Grid.SetColumn(durationText, 4);
			grid.Children.Add(durationText);

			//The textBlock for size in MB
			TextBlock sizeText = new TextBlock();
			sizeText.Margin = new Thickness(10, 0, 0, 0);
			sizeText.Text = "Size (MB)";
			sizeText.Style = main.FindResource("TextBlockH2Left") as Style;
			Grid.SetColumn(sizeText, 5);
			grid.Children.Add(sizeText);

			// This block has no text. It only takes up the auto column, and its margins give that
			// column a width close to that of the button column in data rows.
			TextBlock actionsText = new TextBlock();
			actionsText.Margin = new Thickness(20, 10, 10, 20);
			actionsText.Style = main.FindResource("TextBlockH3Left") as Style;
			Grid.SetColumn(actionsText, 6);
			grid.Children.Add(actionsText);

			return border;
		}

		/// <summary>
		/// Builds one row for this playlist. label becomes the button's text, and action runs on
		/// every click of that button.
		/// </summary>
		public UIElement GetHeader(Action action, string label) {
			//The border wrapping the elements
			Border border = new Border();
			border.BorderThickness = new Thickness(0, 0, 0, 1);
			border.Margin = new Thickness(0, 0, 0, 10);
			border.BorderBrush = pm.main.FindResource("GreyBrush") as Brush;

			//The grid containing elements
			Grid grid = new Grid();
			grid.VerticalAlignment = VerticalAlignment.Top;
			grid.HorizontalAlignment = HorizontalAlignment.Stretch;
			grid.Margin = new Thickness(10, 0, 10, 0);
			border.Child = grid;

			ColumnDefinition col1 = new ColumnDefinition();
			col1.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col1);

			ColumnDefinition col2 = new ColumnDefinition();
			col2.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col2);

			ColumnDefinition col3 = new ColumnDefinition();
			col3.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col3);

			ColumnDefinition col4 = new ColumnDefinition();
			col4.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col4);

			ColumnDefinition col5 = new ColumnDefinition();
			col5.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col5);

			ColumnDefinition col6 = new ColumnDefinition();
			col6.Width = new GridLength(1, GridUnitType.Star);
			grid.ColumnDefinitions.Add(col6);

			ColumnDefinition col7 = new ColumnDefinition();
			col7.Width = new GridLength(1, GridUnitType.Auto);
			grid.ColumnDefinitions.Add(col7);

			//The textBlock for the playlist
			TextBlock playlistText = new TextBlock();
			playlistText.Text = name;
			playlistText.Style = pm.main.FindResource("TextBlockH2Left") as Style;
			playlistText.Margin = new Thickness(0, 0, 0, 10);
			Grid.SetColumn(playlistText, 0);
			grid.Children.Add(playlistText);

			string artistsString = "";
			string genresString = "";

			// Adds each of the first four items followed by ", ", then "..." if there are more.
			// For example, A,B,C,D,E gives "A, B, C, D, ..." and A,B gives "A, B, " with its
			// trailing comma. The genre loop below does the same but appends "... ".
			if (artists.Count > 0) {
				for (int i = 0; i < artists.Count; i++) {
					if (i >= 4) {
						artistsString += "...";
						break;
					} else {
						artistsString += artists[i];
						artistsString += ", ";
					}
				}
			}

			if (genres.Count > 0) {
				for (int i = 0; i < genres.Count; i++) {
					if (i >= 4) {
						genresString += "... ";
						break;
					} else {
						genresString += genres[i];
						genresString += ", ";
					}
				}
			}

			//The textBlock for the song count
			TextBlock songsText = new TextBlock();
			songsText.Margin = new Thickness(10, 0, 10, 0);
			songsText.Text = songCount.ToString();
			songsText.Style = pm.main.FindResource("TextBlockH3Left") as Style;
			Grid.SetColumn(songsText, 1);
			grid.Children.Add(songsText);

			//The textBlock for artists
			TextBlock artistsText = new TextBlock();
			artistsText.Margin = new Thickness(10, 0, 10, 0);
			artistsText.Text = artistsString;
			artistsText.Style = pm.main.FindResource("TextBlockH3Left") as Style;
			Grid.SetColumn(artistsText, 2);
			grid.Children.Add(artistsText);

			//The textBlock for genres
			TextBlock genresText = new TextBlock();
			genresText.Margin = new Thickness(10, 0, 10, 0);
			genresText.Text = genresString;
			genresText.Style = pm.main.FindResource("TextBlockH3Left") as Style;
			Grid.SetColumn(genresText, 3);
			grid.Children.Add(genresText);

			//The textBlock for duration
			TextBlock durationText = new TextBlock();
			durationText.Margin = new Thickness(10, 0, 10, 0);
			// time is read as milliseconds; for example, 185000 becomes a TimeSpan of 3 minutes 5
			// seconds before it is formatted.
			durationText.Text = util.GetDurationString(TimeSpan.FromMilliseconds(time));
			durationText.Style = pm.main.FindResource("TextBlockH3Left") as Style;
			Grid.SetColumn(durationText, 4);
			grid.Children.Add(durationText);

			//The textBlock for size in MB
			TextBlock sizeText = new TextBlock();
			sizeText.Margin = new Thickness(10, 0, 0, 0);
			// Divides by 1024 twice, so 5,242,880 bytes shows as "5.00 MB". N2 gives two decimals
			// with the current culture's separators.
			sizeText.Text = (sizeBytes / 1024.0 / 1024.0).ToString("N2") + " MB";
			sizeText.Style = pm.main.FindResource("TextBlockH3Left") as Style;
			Grid.SetColumn(sizeText, 5);
			grid.Children.Add(sizeText);

			StackPanel runButton = new StackPanel();
			runButton.Orientation = Orientation.Horizontal;
			runButton.HorizontalAlignment = HorizontalAlignment.Stretch;
			runButton.VerticalAlignment = VerticalAlignment.Top;
			Grid.SetColumn(runButton, 6);
			grid.Children.Add(runButton);

			Button button = new Button();
			button.Content = label;
			// The lambda captures action, so the delegate passed in lives as long as the button
			// and is called on every click.
			button.Click += (object sender, RoutedEventArgs e) => {
				action();
			};
			button.Padding = new Thickness(5, 5, 5, 5);
			button.Style = pm.main.FindResource("ButtonStyle") as Style;
			runButton.Children.Add(button);

			return border;
		}
	}
}
