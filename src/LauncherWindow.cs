/*
 * The launcher's main window, built in code: shared brushes and button styles in its resources, a
 * header, three pages (News from CommitFeed, Game settings, a LocalServerView) switched by nav
 * buttons, and a status line. At start CheckUpdate looks for a newer launcher off the UI thread
 * and, when it can, installs it and shuts this one down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using Path = System.IO.Path;

namespace ForeverLauncher
{
    internal sealed class LauncherWindow
    {
        private static readonly string[] Locales =
            { "enUS", "enGB", "deDE", "esES", "esMX", "frFR", "itIT", "koKR", "ptBR", "ruRU", "zhCN", "zhTW" };

        public readonly Window Window;
        private readonly Application app;
        private readonly Brush gold = new SolidColorBrush(Color.FromRgb(0xE8, 0xC4, 0x6A));
        private readonly Brush dim = new SolidColorBrush(Color.FromRgb(0x9A, 0x91, 0x7E));
        private readonly Brush text = new SolidColorBrush(Color.FromRgb(0xED, 0xE6, 0xD6));
        private readonly Brush card = new SolidColorBrush(Color.FromRgb(0x1E, 0x1A, 0x15));
        private readonly Brush cardLine = new SolidColorBrush(Color.FromRgb(0x3A, 0x33, 0x28));
        /// <summary>The three pages sit in one cell; Show makes one visible and collapses the others.</summary>
        private readonly Grid pages = new Grid();
        private readonly StackPanel news = new StackPanel();
        private readonly UIElement newsPage;
        private TextBlock gameDirText;
        private TextBox serverBox;
        private readonly TextBlock status;
        private LocalServerView localView;
        /// <summary>The name last given to localView, so leaving the box unchanged rebuilds nothing.</summary>
        private string serverName;

        public LauncherWindow(Application app)
        {
            this.app = app;
            Window = new Window
            {
                Title = App.Title + " " + App.Version, Width = 1180, Height = 760,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(0x12, 0x10, 0x0D)), Foreground = text
            };
            // The resources go in before any page is built, since LocalServerView looks them up
            // while it builds.
            Window.Resources["Gold"] = gold;
            Window.Resources["Dim"] = dim;
            Window.Resources["Card"] = card;
            Window.Resources["CardLine"] = cardLine;
            Style link = ButtonStyle(null, 0, new Thickness(0));
            link.Setters.Add(new Setter(Control.ForegroundProperty, gold));
            Window.Resources["LinkButton"] = link;
            Style pill = ButtonStyle(card, 14, new Thickness(14, 5, 14, 5));
            pill.Setters.Add(new Setter(Control.ForegroundProperty, text));
            pill.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0)));
            Window.Resources["PillButton"] = pill;

            DockPanel root = new DockPanel { Margin = new Thickness(24, 16, 24, 12) };

            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            Button discord = Link(L.Get("launcher.discord"));
            discord.Click += delegate { Open(App.DiscordUrl); };
            DockPanel.SetDock(discord, Dock.Right);
            header.Children.Add(discord);
            StackPanel titles = new StackPanel { Orientation = Orientation.Horizontal };
            titles.Children.Add(new TextBlock { Text = App.Title, FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = gold });
            titles.Children.Add(new TextBlock { Text = L.Get("launcher.version", App.Version), FontSize = 13, Foreground = dim,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 5) });
            header.Children.Add(titles);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            newsPage = NewsPage();
            UIElement gamePage = GamePage();
            UIElement localPage = LocalPage();
            StackPanel nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            nav.Children.Add(NavButton(L.Get("launcher.news"), newsPage));
            nav.Children.Add(NavButton(L.Get("launcher.game"), gamePage));
            nav.Children.Add(NavButton(L.Get("launcher.local"), localPage));
            pages.Children.Add(newsPage);
            pages.Children.Add(gamePage);
            pages.Children.Add(localPage);
            DockPanel.SetDock(nav, Dock.Top);
            root.Children.Add(nav);

            status = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Foreground = dim };
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);

            // Added last, so the pages fill what the header, nav and status line leave.
            root.Children.Add(pages);
            Window.Content = root;

            Show(newsPage);
            CheckUpdate();
        }

        /// <summary>
        /// A Button style whose template is only a Border around the content, so no system chrome
        /// shows. Overriding the default style also drops the theme's black text, and the
        /// transparent fallback keeps a link's whole area clickable.
        /// </summary>
        private Style ButtonStyle(Brush back, double radius, Thickness padding)
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, back ?? Brushes.Transparent);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(Border.PaddingProperty, padding);
            // Only a pill has a background, and so only a pill gets an outline.
            if (back != null)
            {
                border.SetValue(Border.BorderBrushProperty, cardLine);
                border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            }
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            Style style = new Style(typeof(Button));
            style.Setters.Add(new Setter(FrameworkElement.OverridesDefaultStyleProperty, true));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            // LocalServerView disables its action buttons while a job runs; this makes that visible.
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            style.Triggers.Add(disabled);
            return style;
        }

        private UIElement NewsPage()
        {
            DockPanel page = new DockPanel();
            DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            Button all = Link(L.Get("launcher.allchanges"));
            all.Click += delegate { Open(CommitFeed.BranchUrl); };
            DockPanel.SetDock(all, Dock.Right);
            head.Children.Add(all);
            head.Children.Add(Heading(L.Get("launcher.updates")));
            DockPanel.SetDock(head, Dock.Top);
            page.Children.Add(head);
            page.Children.Add(new ScrollViewer { Content = news, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            return page;
        }

        /// <summary>
        /// Fills the News list each time the page is shown. CommitFeed caches for thirty minutes,
        /// so flipping back to News rarely goes to the network.
        /// </summary>
        private async void LoadNews()
        {
            List<CommitInfo> entries = await CommitFeed.GetAsync();
            news.Children.Clear();
            // Null means no fetch has ever succeeded; an empty list just shows nothing.
            if (entries == null)
            {
                news.Children.Add(new TextBlock { Text = L.Get("launcher.newsfail"), Foreground = dim });
                return;
            }
            foreach (CommitInfo entry in entries) news.Children.Add(NewsEntry(entry));
        }

        private UIElement NewsEntry(CommitInfo entry)
        {
            StackPanel lines = new StackPanel();
            // MinValue marks a date the feed could not read, so no date line is shown.
            if (entry.Date != DateTime.MinValue)
                lines.Children.Add(new TextBlock { Text = entry.Date.ToString("d"), FontSize = 11.5, Foreground = dim });
            lines.Children.Add(new TextBlock { Text = entry.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            lines.Children.Add(new TextBlock { Text = entry.Text, FontSize = 12.5, Foreground = dim, TextWrapping = TextWrapping.Wrap });
            Border box = Card(lines);
            box.Margin = new Thickness(0, 0, 0, 10);
            box.Cursor = Cursors.Hand;
            box.MouseLeftButtonUp += delegate { Open(entry.Url); };
            return box;
        }

        private UIElement GamePage()
        {
            StackPanel form = new StackPanel();
            form.Children.Add(Label(L.Get("launcher.gamedir")));
            DockPanel dirRow = new DockPanel { Margin = new Thickness(0, 4, 0, 14) };
            Button browse = Link(L.Get("launcher.browse"));
            browse.Click += delegate { PickGameDir(); };
            DockPanel.SetDock(browse, Dock.Right);
            dirRow.Children.Add(browse);
            gameDirText = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            dirRow.Children.Add(gameDirText);
            form.Children.Add(dirRow);

            // The saved folder wins; otherwise the usual install places are searched, and a find
            // is saved so the search is not repeated on the next start.
            string dir = Settings.LoadGameDir();
            if (dir == null)
            {
                dir = GameLocator.Find();
                if (dir != null) Settings.SaveGameDir(dir);
            }
            gameDirText.Text = dir ?? L.Get("launcher.gamenotfound");

            form.Children.Add(Label(L.Get("launcher.gamelang")));
            // A saved code that is not in the list, or none at all, leaves the box empty. The
            // handler is added after the initial selection, so loading saves nothing.
            ComboBox lang = new ComboBox { ItemsSource = Locales, SelectedItem = Settings.LoadGameLang(), Width = 120,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 14) };
            lang.SelectionChanged += delegate { Settings.SaveGameLang((string)lang.SelectedItem); };
            form.Children.Add(lang);

            CheckBox fog = new CheckBox { Content = L.Get("launcher.removefog"), IsChecked = Settings.LoadRemoveFog(), Foreground = text };
            fog.Click += delegate { Settings.SaveRemoveFog(fog.IsChecked == true); };
            form.Children.Add(fog);

            // Read once at start (App), so a change shows at the next start.
            CheckBox software = new CheckBox { Content = L.Get("launcher.softwarerender"), IsChecked = Settings.LoadSoftwareRendering(),
                Foreground = text, Margin = new Thickness(0, 6, 0, 0) };
            software.Click += delegate { Settings.SaveSoftwareRendering(software.IsChecked == true); };
            form.Children.Add(software);

            StackPanel page = new StackPanel();
            page.Children.Add(Heading(L.Get("launcher.game")));
            Border box = Card(form);
            box.Margin = new Thickness(0, 12, 0, 0);
            page.Children.Add(box);
            return page;
        }

        private void PickGameDir()
        {
            using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.Description = L.Get("launcher.gamedlg");
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
                // Only a folder holding the game's exe is accepted; otherwise the previous folder
                // is kept.
                if (!File.Exists(Path.Combine(dialog.SelectedPath, "WowB.exe")))
                {
                    Say(MsgKind.Warn, L.Get("launcher.nogame"));
                    return;
                }
                Settings.SaveGameDir(dialog.SelectedPath);
                gameDirText.Text = dialog.SelectedPath;
            }
        }

        private UIElement LocalPage()
        {
            DockPanel page = new DockPanel();
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            TextBlock label = Label(L.Get("launcher.servername"));
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0, 0, 10, 0);
            row.Children.Add(label);
            serverName = Settings.LoadServer() ?? "";
            serverBox = new TextBox { Text = serverName, Width = 220, Padding = new Thickness(6, 3, 6, 3) };
            serverBox.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Enter) ApplyServer(); };
            serverBox.LostFocus += delegate { ApplyServer(); };
            row.Children.Add(serverBox);
            DockPanel.SetDock(row, Dock.Top);
            page.Children.Add(row);

            // Created once; later name changes only call SetServer, which rebuilds the view inside
            // this same grid.
            Grid host = new Grid();
            page.Children.Add(host);
            localView = new LocalServerView(Window, host);
            localView.SetServer(Settings.LoadServer());
            return page;
        }

        private void ApplyServer()
        {
            string name = serverBox.Text.Trim();
            // SetServer rebuilds the whole view, so leaving the box with the name unchanged must not
            // do it: the click that moved the focus would land on a widget that is then removed.
            if (name == serverName) return;
            serverName = name;
            Settings.SaveServer(name);
            localView.SetServer(name);
        }

        private void Show(UIElement page)
        {
            foreach (UIElement each in pages.Children) each.Visibility = each == page ? Visibility.Visible : Visibility.Collapsed;
            if (page == newsPage) LoadNews();
        }

        /// <summary>
        /// Runs the whole update check on the thread pool, so a slow network never holds up the
        /// window. Every message reaches the status line through Post, and any error only ends the
        /// check; the launcher goes on.
        /// </summary>
        private void CheckUpdate()
        {
            Task.Run(async delegate
            {
                try
                {
                    // A fresh update leaves the old exe behind as .old; it is removed once the old
                    // copy has exited.
                    if (App.UpdatedTo != null) Updater.Cleanup();
                    if (!Updater.AutoUpdate) return;
                    LauncherRelease release = Updater.Latest();
                    if (!Updater.IsNewer(release)) return;
                    // Without write access to its own folder the exe cannot be swapped, so the user
                    // is only pointed at the release page.
                    if (!Updater.CanWriteHere())
                    {
                        Post(MsgKind.Info, L.Get("launcher.newversion", release.Version), release.PageUrl ?? App.ReleasesUrl);
                        return;
                    }
                    await Updater.Download(release, percent => Post(MsgKind.Info, L.Get("launcher.downloading", percent), null));
                    Updater.InstallAndRestart(release.Version);
                    // The new copy waits for this one's mutex, which is released once Run returns.
                    Window.Dispatcher.Invoke(new Action(delegate { app.Shutdown(); }));
                }
                catch (Exception ex) { Post(MsgKind.Error, L.Get("launcher.updatefail", ex.Message), null); }
            });
        }

        private void Post(MsgKind kind, string message, string url)
        {
            Window.Dispatcher.BeginInvoke(new Action(delegate { Say(kind, message, url); }));
        }

        /// <summary>Must run on the UI thread; Post is the route from worker threads.</summary>
        private void Say(MsgKind kind, string message, string url = null)
        {
            status.Text = message;
            status.Foreground = kind == MsgKind.Dim ? dim : new SolidColorBrush(kind == MsgKind.Error ? LocalServerView.Red
                : kind == MsgKind.Warn ? LocalServerView.Amber
                : kind == MsgKind.Good ? LocalServerView.Green
                : Color.FromRgb(0xC4, 0xBB, 0xA5));
            // A link follows the text only when there is somewhere to go, such as a release page.
            if (url != null)
            {
                Hyperlink link = new Hyperlink(new Run(L.Get("launcher.openpage"))) { Foreground = gold };
                link.Click += delegate { Open(url); };
                status.Inlines.Add(new Run("  "));
                status.Inlines.Add(link);
            }
        }

        private void Open(string url)
        {
            // Shell execution hands the address to the default browser; a failure is only reported.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (Exception ex) { Say(MsgKind.Error, ex.Message); }
        }

        private Button NavButton(string label, UIElement page)
        {
            Button button = Pill(label);
            button.Click += delegate { Show(page); };
            return button;
        }

        private Border Card(UIElement child)
        {
            return new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(20, 16, 20, 16), Background = card,
                BorderBrush = cardLine, BorderThickness = new Thickness(1), Child = child };
        }

        private TextBlock Heading(string title)
        {
            return new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = gold };
        }

        private TextBlock Label(string label)
        {
            return new TextBlock { Text = label, FontSize = 12, Foreground = dim };
        }

        private Button Link(string label)
        {
            return new Button { Content = label, Style = (Style)Window.FindResource("LinkButton"), VerticalAlignment = VerticalAlignment.Center };
        }

        private Button Pill(string label)
        {
            return new Button { Content = label, Style = (Style)Window.FindResource("PillButton") };
        }
    }
}
