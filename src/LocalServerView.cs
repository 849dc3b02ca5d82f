/*
 * Builds and runs a WPF settings page that points a server's configuration at its program folder
 * and MySQL server, and starts or stops each server program while showing its status. SetServer
 * loads the stored configuration and rebuilds every widget. A two-second timer and each action
 * repaint the status dots and enable or disable the action buttons through RefreshStates. Start
 * and stop work runs on a worker thread through Run, which allows one job at a time through the
 * busy flag, reports progress with Post and reports the outcome with Say. Starting follows
 * StartOrder, waiting for MySQL's port and pausing after the login and world servers; stopping
 * follows StopOrder and gathers every error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using Path = System.IO.Path;

namespace ForeverLauncher
{
    // Setup page that starts and stops the local server programs from the launcher.
    // The page is rebuilt by SetServer() and ApplyLanguage(); every widget that is
    // updated later is kept in a named field.
    public sealed class LocalServerView
    {
        /// <summary>
        /// Status colours: green for running or done, red for stopped or errors, amber for warnings
        /// and pending setup, grey for programs without configuration. The launcher and console
        /// windows use them too.
        /// </summary>
        internal static readonly Color Green = Color.FromRgb(0x5C, 0xD6, 0x7A);
        internal static readonly Color Red = Color.FromRgb(0xE0, 0x5A, 0x4E);
        internal static readonly Color Amber = Color.FromRgb(0xF0, 0xB2, 0x3E);
        private static readonly Color Grey = Color.FromRgb(0x8A, 0x8A, 0x8A);

        private readonly Window window;
        private readonly Panel host;
        /// <summary>
        /// The single LocalServer shared by every handler. SetServer replaces only its Config, and
        /// the rows, the status refresh and the start/stop logic all read from it.
        /// </summary>
        private readonly LocalServer local = new LocalServer();
        /// <summary>
        /// Filled by ProgramRow and keyed by program, so RefreshStates repaints exactly the rows
        /// that exist. SetServer clears it, and states, before rebuilding, so old widgets drop out.
        /// </summary>
        private readonly Dictionary<ServerProgram, Ellipse> dots = new Dictionary<ServerProgram, Ellipse>();
        private readonly Dictionary<ServerProgram, TextBlock> states = new Dictionary<ServerProgram, TextBlock>();
        /// <summary>
        /// Holds the per-row Start and Stop links plus Start all and Stop all; RefreshStates
        /// disables all of them while a job runs. The console link, the realm checkbox and the form
        /// buttons are not in this list and stay clickable.
        /// </summary>
        private readonly List<Button> actionButtons = new List<Button>();

        private TextBlock header;
        private TextBlock binText;
        private TextBlock message;
        /// <summary>
        /// Null when no repack card was built; RefreshStates checks this before writing the setup
        /// status.
        /// </summary>
        private TextBlock setupState;
        private TextBox mysqlExeBox;
        private TextBox mysqlArgsBox;
        /// <summary>
        /// Null until the first SetServer call, and RefreshStates uses that to keep the action
        /// buttons disabled until a server is chosen.
        /// </summary>
        private string serverName;
        /// <summary>
        /// Set and cleared only on the UI thread by Run, so the check-and-set there needs no lock.
        /// </summary>
        private bool busy;

        public LocalServerView(Window window, Panel host)
        {
            this.window = window;
            this.host = host;
            // Build runs here so the named widgets exist before the timer or SetServer touch them.
            // The page shows empty defaults until SetServer loads a configuration.
            Build();

            // Polls every two seconds, so programs started or stopped outside the launcher still
            // show their real state. The tick does nothing while the page is hidden.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += delegate { if (host.IsVisible) RefreshStates(); };
            timer.Start();
        }

        /// <summary>
        /// Loads the named server's local configuration and rebuilds the page for it.
        /// </summary>
        public void SetServer(string name)
        {
            // Null becomes empty, so the Length check below and later saves never see null; an
            // empty name shows "-" in the header.
            serverName = name ?? "";
            local.Config = LocalConfigStore.Load(serverName);
            // Discards everything built last time, including the dictionary and list entries that
            // point at it. Build and ProgramRow register fresh widgets, and without this the stale
            // ones would go on being refreshed and enabled.
            host.Children.Clear();
            dots.Clear();
            states.Clear();
            actionButtons.Clear();
            Build();
            header.Text = L.Get("local.title", serverName.Length > 0 ? serverName : "-");
            // Config values are copied into the widgets only after Build has created them.
            ShowConfig();
            RefreshStates();
        }

        /// <summary>
        /// Rebuilding the whole page is how new-language text reaches every widget. It also reloads
        /// the stored configuration, so unsaved text in the MySQL boxes is replaced.
        /// </summary>
        public void ApplyLanguage() { SetServer(serverName); }

        private void Build()
        {
            // Rows are 0 for the header, 1 for the help text, 2 for the optional repack card and 3
            // for the body, which takes the remaining height. With no repack, row 2 stays empty
            // and collapses because its height is Auto.
            Grid grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            for (int i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            header = new TextBlock
            {
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)window.FindResource("Gold")
            };
            grid.Children.Add(header);

            TextBlock help = new TextBlock
            {
                Text = L.Get("local.help"),
                FontSize = 12.5,
                Foreground = (Brush)window.FindResource("Dim"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 14),
                MaxWidth = 860,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetRow(help, 1);
            grid.Children.Add(help);

            // Reset on every rebuild so that, when there is no repack directory, nothing still
            // points at a widget from an earlier page.
            setupState = null; // the setup card only exists for a repack, see below

            // A repack gets a card with its setup and new-account scripts.
            if (LocalConfigStore.RepackDir != null)
            {
                Border repackCard = Card();
                repackCard.Margin = new Thickness(0, 0, 0, 14);
                DockPanel dock = new DockPanel();

                StackPanel scripts = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Docked right and added before the text panel, so the text panel, as the last
                // child, fills the remaining width.
                DockPanel.SetDock(scripts, Dock.Right);
                Button setup = Pill(L.Get("local.runsetup"));
                setup.Click += delegate { RunRepackScript("Setup.bat"); };
                Button newAccount = Pill(L.Get("local.newaccount"));
                // The path is relative to the repack folder, so RunRepackScript runs this script
                // with the setup subfolder as its working directory.
                newAccount.Click += delegate { RunRepackScript(@"setup\create-account.bat"); };
                scripts.Children.Add(setup);
                scripts.Children.Add(newAccount);
                dock.Children.Add(scripts);

                StackPanel text = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
                text.Children.Add(new TextBlock { Text = L.Get("local.setuptitle"), FontSize = 15, FontWeight = FontWeights.SemiBold });
                text.Children.Add(new TextBlock
                {
                    Text = L.Get("local.setuphelp"),
                    FontSize = 12,
                    Foreground = (Brush)window.FindResource("Dim"),
                    TextWrapping = TextWrapping.Wrap
                });
                setupState = new TextBlock
                {
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                text.Children.Add(setupState);
                dock.Children.Add(text);

                repackCard.Child = dock;
                Grid.SetRow(repackCard, 2);
                grid.Children.Add(repackCard);
            }

            // The left column holds the folder and MySQL form and stretches. The right column is
            // fixed at 400 pixels and lists the programs with their start and stop controls.
            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });

            Border formCard = Card();

            StackPanel form = new StackPanel();
            // The program folder is shown as text rather than typed, so on this page it changes
            // only through PickBinDir and its check for both executables.
            form.Children.Add(Label(L.Get("local.bindir")));
            DockPanel binRow = new DockPanel { Margin = new Thickness(0, 4, 0, 12) };
            Button browse = Link(L.Get("local.browse"));
            browse.Click += delegate { PickBinDir(); };
            DockPanel.SetDock(browse, Dock.Right);
            binRow.Children.Add(browse);
            binText = new TextBlock
            {
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            binRow.Children.Add(binText);
            form.Children.Add(binRow);

            // These two boxes are read into the configuration only by SaveConfig; editing them
            // alone changes nothing stored.
            form.Children.Add(Label(L.Get("local.mysqlexe")));
            DockPanel mysqlRow = new DockPanel { Margin = new Thickness(0, 4, 0, 10) };
            Button browseMysql = Link(L.Get("local.browse"));
            browseMysql.Click += delegate { PickMysql(); };
            DockPanel.SetDock(browseMysql, Dock.Right);
            mysqlRow.Children.Add(browseMysql);
            mysqlExeBox = Box();
            mysqlExeBox.Margin = new Thickness(0, 0, 10, 0);
            mysqlRow.Children.Add(mysqlExeBox);
            form.Children.Add(mysqlRow);

            form.Children.Add(Label(L.Get("local.mysqlargs")));
            mysqlArgsBox = Box();
            mysqlArgsBox.Margin = new Thickness(0, 4, 0, 12);
            form.Children.Add(mysqlArgsBox);

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            Button save = Pill(L.Get("local.save"));
            save.Click += delegate { SaveConfig(); };
            buttons.Children.Add(save);
            Button openDir = Pill(L.Get("local.openfolder"));
            openDir.Click += delegate { OpenBinDir(); };
            buttons.Children.Add(openDir);
            Button clear = Pill(L.Get("local.clearlogs"));
            clear.Click += delegate { ClearLogs(); };
            clear.ToolTip = L.Get("local.clearlogstip");
            buttons.Children.Add(clear);
            form.Children.Add(buttons);

            formCard.Child = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            formCard.VerticalAlignment = VerticalAlignment.Top;
            body.Children.Add(formCard);

            Border programsCard = Card();
            Grid.SetColumn(programsCard, 1);
            programsCard.Margin = new Thickness(18, 0, 0, 0);
            programsCard.VerticalAlignment = VerticalAlignment.Top;

            Grid programsGrid = new Grid();
            programsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            programsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            programsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel rows = new StackPanel();
            // One row per program in local.All; ProgramRow registers each row's dot and status
            // text for RefreshStates.
            foreach (ServerProgram prog in local.All) rows.Children.Add(ProgramRow(prog));
            programsGrid.Children.Add(new ScrollViewer
            {
                Content = rows,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            Button startAll = Pill(L.Get("local.startall"));
            startAll.Click += delegate { StartAll(); };
            actionButtons.Add(startAll);
            actions.Children.Add(startAll);
            Button stopAll = Pill(L.Get("local.stopall"));
            stopAll.Click += delegate { StopAll(); };
            actionButtons.Add(stopAll);
            actions.Children.Add(stopAll);
            Grid.SetRow(actions, 1);
            programsGrid.Children.Add(actions);

            // Shared status line for every message: progress text from Post and results from Say.
            message = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = (Brush)window.FindResource("Dim")
            };
            Grid.SetRow(message, 2);
            programsGrid.Children.Add(message);

            programsCard.Child = programsGrid;
            body.Children.Add(programsCard);

            Grid.SetRow(body, 3);
            grid.Children.Add(body);
            host.Children.Add(grid);
        }

        /// <summary>
        /// Builds one program's row. The DockPanel docks the dot and the realm checkbox left and
        /// the actions right, and the name and status text, added last, fill what is left.
        /// </summary>
        private UIElement ProgramRow(ServerProgram prog)
        {
            DockPanel panel = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

            Ellipse dot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = new SolidColorBrush(Grey),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            dots[prog] = dot;
            panel.Children.Add(dot);

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);

            RealmServerConfig consoleRealm;
            // Only programs that map to a realm in WorldRealms get a console link and an include
            // checkbox.
            if (local.WorldRealms.TryGetValue(prog, out consoleRealm))
            {
                Button open = Link(L.Get("local.console"));
                open.Margin = new Thickness(0, 0, 14, 0);
                open.Click += delegate
                {
                    // With no program folder there is nothing to open, so a warning is shown
                    // instead of the console window.
                    if (String.IsNullOrEmpty(local.Config.BinDir))
                    {
                        Say(MsgKind.Warn, L.Get("local.notconfigured"));
                        return;
                    }
                    // The callback lets the console window save configuration changes under this
                    // server's name.
                    ServerConsoleWindow.Show(window, local.Config, consoleRealm,
                        delegate { LocalConfigStore.Save(serverName, local.Config); });
                };
                actions.Children.Add(open);
            }

            Button start = Link(L.Get("local.start"));
            // Both links go through Run, so single-program actions run off the UI thread and are
            // refused while any other job is busy.
            start.Click += delegate { Run(delegate { StartOne(prog); }); };
            Button stop = Link(L.Get("local.stop"));
            stop.Click += delegate { Run(delegate { StopOne(prog); }); };
            start.Margin = new Thickness(0, 0, 14, 0);
            actionButtons.Add(start);
            actionButtons.Add(stop);
            actions.Children.Add(start);
            actions.Children.Add(stop);
            panel.Children.Add(actions);

            RealmServerConfig realm;
            if (local.WorldRealms.TryGetValue(prog, out realm))
            {
                // Which realms Start All brings up; saved as soon as it is toggled.
                CheckBox include = new CheckBox
                {
                    IsChecked = realm.Enabled,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = L.Get("local.realmenabled")
                };
                include.Click += delegate
                {
                    // Writes straight into the realm object held in local.Config, then saves the
                    // whole configuration. A failed save keeps the change in memory and only
                    // reports the error.
                    realm.Enabled = include.IsChecked == true;
                    try { LocalConfigStore.Save(serverName, local.Config); }
                    catch (Exception ex) { Say(MsgKind.Error, ex.Message); }
                };
                DockPanel.SetDock(include, Dock.Left);
                panel.Children.Add(include);
            }

            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock { Text = prog.Name, FontSize = 15, FontWeight = FontWeights.SemiBold });
            TextBlock state = new TextBlock { FontSize = 12, Foreground = (Brush)window.FindResource("Dim") };
            states[prog] = state;
            text.Children.Add(state);
            panel.Children.Add(text);
            return panel;
        }

        private Border Card()
        {
            return new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 16, 20, 16),
                Background = (Brush)window.FindResource("Card"),
                BorderBrush = (Brush)window.FindResource("CardLine"),
                BorderThickness = new Thickness(1)
            };
        }

        private TextBlock Label(string text)
        {
            return new TextBlock { Text = text, FontSize = 12, Foreground = (Brush)window.FindResource("Dim") };
        }

        private Button Link(string text)
        {
            return new Button
            {
                Content = text,
                Style = (Style)window.FindResource("LinkButton"),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private Button Pill(string text)
        {
            return new Button { Content = text, Style = (Style)window.FindResource("PillButton") };
        }

        /// <summary>
        /// Static because it uses no window resources; its colours are set inline instead. The
        /// console window uses it too.
        /// </summary>
        internal static TextBox Box()
        {
            return new TextBox
            {
                FontSize = 12.5,
                Padding = new Thickness(6, 4, 6, 4),
                Background = new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xED, 0xE6, 0xD6)),
                CaretBrush = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x44, 0xE8, 0xC4, 0x6A))
            };
        }

        private void ShowConfig()
        {
            // An empty folder shows the "not set" text. The tooltip shows the full path when the
            // text is cut short with an ellipsis.
            binText.Text = String.IsNullOrEmpty(local.Config.BinDir) ? L.Get("local.notset") : local.Config.BinDir;
            binText.ToolTip = local.Config.BinDir;
            mysqlExeBox.Text = local.Config.MysqlExe;
            mysqlArgsBox.Text = local.Config.MysqlArgs;
        }

        private void SaveConfig()
        {
            // Trims whitespace first and then quotes, so a pasted value of  "C:\db\mysqld.exe"
            // with spaces around it is stored as C:\db\mysqld.exe. The arguments lose only outer
            // whitespace and keep any quotes.
            local.Config.MysqlExe = mysqlExeBox.Text.Trim().Trim('"');
            local.Config.MysqlArgs = mysqlArgsBox.Text.Trim();
            try
            {
                LocalConfigStore.Save(serverName, local.Config);
                Say(MsgKind.Good, L.Get("local.saved"));
            }
            catch (Exception ex) { Say(MsgKind.Error, ex.Message); }
            // Runs whether or not the save succeeded, so the status rows reflect the configuration
            // now in memory.
            RefreshStates();
        }

        private void PickBinDir()
        {
            using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.Description = L.Get("local.bindlg");
                dialog.ShowNewFolderButton = false;
                // Opens the dialog at the current folder only if that folder still exists.
                if (Directory.Exists(local.Config.BinDir)) dialog.SelectedPath = local.Config.BinDir;
                if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;

                string dir = dialog.SelectedPath;
                // A folder is accepted only when it holds both worldserver.exe and bnetserver.exe;
                // otherwise the previous folder is kept.
                if (!File.Exists(Path.Combine(dir, "worldserver.exe")) || !File.Exists(Path.Combine(dir, "bnetserver.exe")))
                {
                    Say(MsgKind.Warn, L.Get("local.nobin"));
                    return;
                }
                local.Config.BinDir = dir;
                // SaveConfig also copies the MySQL boxes into the configuration, so any unsaved
                // edits there are stored along with the new folder.
                SaveConfig();
                ShowConfig();
            }
        }

        private void PickMysql()
        {
            using (WinForms.OpenFileDialog dialog = new WinForms.OpenFileDialog
            {
                Filter = "mysqld.exe|mysqld.exe|*.exe|*.exe",
                Title = "mysqld.exe"
            })
            {
                // Starts in the folder of the typed path only when that file exists. The choice
                // fills the text box but is stored only when Save is pressed or a folder is
                // picked.
                if (File.Exists(mysqlExeBox.Text)) dialog.InitialDirectory = Path.GetDirectoryName(mysqlExeBox.Text);
                if (dialog.ShowDialog() == WinForms.DialogResult.OK) mysqlExeBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Starts one of the batch files the repack ships, in its own folder and its own
        /// console window.
        /// </summary>
        private void RunRepackScript(string relative)
        {
            // The buttons that call this exist only when RepackDir is set; the empty fallback just
            // keeps Path.Combine from receiving null.
            string path = Path.Combine(LocalConfigStore.RepackDir ?? "", relative);
            if (!File.Exists(path))
            {
                Say(MsgKind.Error, path + " not found");
                return;
            }
            try
            {
                // Shell execution lets a batch file open in its own console window. The working
                // directory is the script's own folder, which is the setup subfolder for the
                // account script.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(path)
                });
            }
            catch (Exception ex) { Say(MsgKind.Error, ex.Message); }
        }

        private void ClearLogs()
        {
            // Does nothing, and shows no message, when no program folder is set. The text returned
            // by LogCleaner.Run is shown as a success message.
            if (String.IsNullOrEmpty(local.Config.BinDir)) return;
            try { Say(MsgKind.Good, LogCleaner.Run(local)); }
            catch (Exception ex) { Say(MsgKind.Error, ex.Message); }
        }

        private void OpenBinDir()
        {
            if (!Directory.Exists(local.Config.BinDir)) return;
            // Shell execution of a folder path opens it in a window. Failures are ignored because
            // the page has nothing further to do.
            try { Process.Start(new ProcessStartInfo { FileName = local.Config.BinDir, UseShellExecute = true }); }
            catch { }
        }

        private void RefreshStates()
        {
            // Walks only the programs that have a row on the page. An unconfigured program is
            // grey, and a configured one is green when running and red otherwise; MySQL gets its
            // own not-configured text.
            foreach (ServerProgram prog in dots.Keys)
            {
                Color color;
                string key;
                if (!prog.Configured)
                {
                    color = Grey;
                    key = prog == local.Mysql ? "local.mysqlnone" : "local.notconfigured";
                }
                else if (prog.IsRunning)
                {
                    color = Green;
                    key = "local.running";
                }
                else
                {
                    color = Red;
                    key = "local.stopped";
                }
                dots[prog].Fill = new SolidColorBrush(color);
                states[prog].Text = L.Get(key);
            }
            // Disabled while a job runs and before any server is set.
            foreach (Button button in actionButtons) button.IsEnabled = !busy && serverName != null;
            if (setupState != null)
            {
                bool done = LocalConfigStore.RepackSetupDone;
                setupState.Text = L.Get(done ? "local.setupdone" : "local.setupneeded");
                setupState.Foreground = new SolidColorBrush(done ? Green : Amber);
            }
        }

        /// <summary>
        /// The ordering rules live here once, so a single row's Start button and StartAll
        /// cannot disagree about what needs what.
        /// </summary>
        private void StartOne(ServerProgram prog)
        {
            // MySQL may start before the repack setup is done, but every other program refuses.
            // The exception goes to Run's handler, which shows it.
            if (prog != local.Mysql && !LocalConfigStore.RepackSetupDone)
                throw new Exception(L.Get("local.setupfirst"));
            prog.Start();
            // Returns only once MySQL accepts connections, or WaitForMysql gives up with an
            // exception. So nothing started after it meets a database that is not yet listening.
            if (prog == local.Mysql) WaitForMysql();
        }

        private void StopOne(ServerProgram prog)
        {
            // Stop returns messages, and any message at all counts as a failure; they are joined
            // into one error.
            List<string> log = prog.Stop();
            if (log.Count > 0) throw new Exception(String.Join(" ", log.ToArray()));
        }

        private void StartAll()
        {
            Run(delegate
            {
                // Checked once up front, so nothing starts, MySQL included, while setup is still
                // needed.
                if (!LocalConfigStore.RepackSetupDone) throw new Exception(L.Get("local.setupfirst"));
                bool first = true;
                foreach (ServerProgram prog in local.StartOrder)
                {
                    // Runs on the worker thread, so progress text goes through Post to reach the
                    // UI thread.
                    Post(L.Get("local.starting", prog.Name));
                    // An exception from any program ends the loop. The programs after it are not
                    // started, and Run shows the error.
                    StartOne(prog);
                    // After starting, the login server gets two seconds, the first world server
                    // eight seconds and each later world two. With MySQL, login and two worlds,
                    // that is a wait for MySQL's port followed by pauses of 2, 8 and 2 seconds.
                    if (prog == local.Bnet)
                    {
                        Thread.Sleep(2000);
                    }
                    else if (local.WorldRealms.ContainsKey(prog))
                    {
                        // The first world gets a longer pause than the ones after it.
                        Thread.Sleep(first ? 8000 : 2000);
                        first = false;
                    }
                }
            });
        }

        private void StopAll()
        {
            Run(delegate
            {
                List<string> log = new List<string>();
                foreach (ServerProgram prog in local.StopOrder)
                {
                    // Skips programs that are unconfigured or already stopped. Messages from every
                    // stop are gathered and thrown once at the end, so one failure does not leave
                    // later programs running.
                    if (!prog.Configured || !prog.IsRunning) continue;
                    Post(L.Get("local.stopping", prog.Name));
                    log.AddRange(prog.Stop());
                }
                if (log.Count > 0) throw new Exception(String.Join(" ", log.ToArray()));
            });
        }

        /// <summary>
        /// A plain connect attempt to mysqld's TCP port is the whole test, retried for up
        /// to a minute.
        /// </summary>
        private void WaitForMysql()
        {
            // Only the loopback address is tried, so this tests a MySQL on this machine listening
            // on the configured port.
            int port = local.Config.MysqlPort;
            Post(L.Get("local.waitmysql", port));
            // Each of the 60 attempts waits up to one second for the connect and, if that fails,
            // sleeps one more second, so a dead port gives up after roughly one to two minutes.
            // Connection errors are swallowed and count as a failed attempt.
            for (int waited = 0; waited < 60; waited++)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                        if (client.ConnectAsync("127.0.0.1", port).Wait(1000) && client.Connected) return;
                }
                catch { }
                Thread.Sleep(1000);
            }
            throw new Exception(L.Get("local.mysqltimeout", port));
        }

        /// <summary>
        /// Runs one action off the UI thread, ignoring clicks while another runs. Every
        /// outcome is reported, including success: "Stop all" answering with nothing at all
        /// is indistinguishable from the button not having been wired up.
        /// </summary>
        private async void Run(Action work)
        {
            // Both the check and the set run on the UI thread before the first await, so a second
            // click cannot slip in between them.
            if (busy) return;
            busy = true;
            // Greys out the action buttons before the work begins.
            RefreshStates();
            try
            {
                // Awaiting rethrows the work's exception here. The message shown is that of its
                // inner exception when there is one.
                await Task.Run(work);
                Say(MsgKind.Good, L.Get("local.done"));
            }
            catch (Exception ex) { Say(MsgKind.Error, (ex.InnerException ?? ex).Message); }
            // Reached after success and failure alike, because every exception is caught above, so
            // the buttons always come back.
            busy = false;
            RefreshStates();
        }

        private void Post(string text)
        {
            // BeginInvoke queues the message without blocking the worker thread, and queued
            // messages are shown in the order they were posted.
            window.Dispatcher.BeginInvoke(new Action(delegate { Say(MsgKind.Info, text); }));
        }

        /// <summary>
        /// Must run on the UI thread; Post is the route from worker threads. Info messages get a
        /// colour of their own, apart from the four status colours.
        /// </summary>
        private void Say(MsgKind kind, string text)
        {
            message.Text = text;
            message.Foreground = new SolidColorBrush(kind == MsgKind.Error ? Red
                : kind == MsgKind.Warn ? Amber
                : kind == MsgKind.Good ? Green
                : Color.FromRgb(0xC4, 0xBB, 0xA5));
        }
    }
}
