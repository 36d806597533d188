/*
 * Builds and runs the launcher's single window: a dark WinForms layout with server and game-folder
 * fields, a launcher-update banner, three tabs (mods grid with a details pane, pack readme, log)
 * and a bottom bar with a global mods switch, status text, a progress bar and the sync buttons.
 * Network and disk work goes through a fresh Syncer on Task.Run, and its log and progress
 * callbacks are posted back to the UI thread with BeginInvoke. The busy flag makes Check, RunSync
 * and UpdateLauncher return early while another of them runs. The populating flag mutes checkbox
 * events while the code itself rewrites the grid or the mods switch. ShowManifest rebuilds the
 * grid from the manifest field, the local install state and the Disabled list in settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SBGModLauncher
{
    /// <summary>
    /// All members run on the UI thread. Worker code only reaches the form through the BeginInvoke
    /// callbacks built in MakeSyncer and UpdateLauncher.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor. The server, game path and Disabled list are changed in
        /// place and written back with Save after each change.
        /// </summary>
        readonly Settings settings;
        /// <summary>
        /// Null means no server data is available. It is filled from the cache at startup, set to
        /// null when the server address changes, and replaced by each successful fetch.
        /// </summary>
        Manifest manifest;
        /// <summary>
        /// Set and cleared only through SetBusy. Check, RunSync and UpdateLauncher return at once
        /// while it is true.
        /// </summary>
        bool busy;
        /// <summary>
        /// True while ShowManifest or RefreshDoorstop change the grid or the mods checkbox from
        /// code. This stops those changes from being handled as user clicks that would toggle mods
        /// or rewrite the doorstop config.
        /// </summary>
        bool populating;
        /// <summary>
        /// Limits the launcher-update question to one prompt per server. ServerChanged resets it.
        /// </summary>
        bool launcherPrompted;
        /// <summary>
        /// The ratio of the screen DPI to 96. For example, 144 DPI gives 1.5, so S(10) returns 15.
        /// </summary>
        readonly float scale;

        TextBox serverBox, gameBox;
        Label serverInfo, statusLabel, bannerLabel;
        Panel progTrack, progFill, banner;
        DataGridView grid;
        RichTextBox details, readmeBox, logBox;
        CheckBox modsEnabled;
        Button btnCheck, btnBrowse, btnUpdate, btnPlay, btnBanner;
        /// <summary>
        /// This list and tabPages are used in parallel: button i shows page i. SelectTab expects
        /// both lists to have the same count.
        /// </summary>
        readonly List<Button> tabButtons = new List<Button>();
        readonly List<Control> tabPages = new List<Control>();

        static readonly Color Bg = Color.FromArgb(22, 24, 29);
        static readonly Color Card = Color.FromArgb(31, 34, 41);
        static readonly Color Line = Color.FromArgb(48, 52, 62);
        static readonly Color Ink = Color.FromArgb(231, 233, 238);
        static readonly Color Muted = Color.FromArgb(144, 151, 165);
        static readonly Color Accent = Color.FromArgb(92, 207, 127);
        static readonly Color AccentInk = Color.FromArgb(13, 36, 22);
        static readonly Color Warn = Color.FromArgb(232, 168, 74);
        static readonly Color Bad = Color.FromArgb(232, 106, 92);
        static readonly Color Selected = Color.FromArgb(42, 49, 60);

        public MainForm()
        {
            // The DPI must be measured before any call to S(), because every layout size below is
            // scaled through it and the field is readonly.
            using (var g = CreateGraphics()) scale = g.DpiX / 96f;

            settings = Settings.Load();
            Text = "SBG Mods — Super Battle Golf";
            // If the icon cannot be extracted, the window keeps its default icon instead of
            // failing to open.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Bg;
            ForeColor = Ink;
            Font = new Font("Segoe UI", 9.75f);
            StartPosition = FormStartPosition.CenterScreen;
            // This is the logical size at 96 DPI. At a scale of 1.25 it becomes 1200×900.
            ClientSize = new Size(S(960), S(720));
            MinimumSize = new Size(S(780), S(560));

            BuildUi();
            // Startup work waits for Shown, so the window is already visible while the cached
            // manifest loads and the first server check runs.
            Shown += async (s, e) => await OnStartup();
        }

        /// <summary>
        /// Scales a 96-DPI pixel value to the current DPI. Math.Round rounds halves to even, so
        /// S(18) at 1.25 gives 22.5, which becomes 22.
        /// </summary>
        int S(int px) => (int)Math.Round(px * scale);

        // ------------------------------------------------------------ layout

        void BuildUi()
        {
            // Six stacked rows in a single column, with all outer padding scaled.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Bg,
                Padding = new Padding(S(18), S(14), S(18), S(14))
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Only row 4, which holds the tab pages, is percent-sized, so it takes all spare
            // height when the window is resized. The other rows shrink to their content.
            for (int i = 0; i < 6; i++)
                root.RowStyles.Add(i == 4 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            // The row indexes must match the RowStyles above: header, settings, banner, tab bar,
            // pages, bottom bar.
            root.Controls.Add(BuildHeader(), 0, 0);
            root.Controls.Add(BuildSettings(), 0, 1);
            root.Controls.Add(BuildBanner(), 0, 2);
            root.Controls.Add(BuildTabs(), 0, 3);
            root.Controls.Add(BuildPages(), 0, 4);
            root.Controls.Add(BuildBottom(), 0, 5);
        }

        /// <summary>
        /// A two-column row. The title and subtitle stack on the left, and serverInfo sits at the
        /// right edge, anchored to the bottom.
        /// </summary>
        Control BuildHeader()
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, S(10))
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var title = new Label
            {
                Text = "SBG Mods", AutoSize = true,
                Font = new Font("Segoe UI Semibold", 18f), ForeColor = Ink, Margin = new Padding(0)
            };
            var subtitle = new Label
            {
                Text = "Менеджер модов Super Battle Golf · лаунчер " + Program.Version,
                AutoSize = true, ForeColor = Muted, Margin = new Padding(S(2), 0, 0, 0)
            };
            var left = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Margin = new Padding(0)
            };
            left.Controls.Add(title);
            left.Controls.Add(subtitle);

            // Left empty here. ShowManifest writes the server name and update date into it, or a
            // no-data note.
            serverInfo = new Label
            {
                AutoSize = true, ForeColor = Muted,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                TextAlign = ContentAlignment.BottomRight
            };

            row.Controls.Add(left, 0, 0);
            row.Controls.Add(serverInfo, 1, 0);
            return row;
        }

        /// <summary>
        /// A 3×2 grid of label, field and button for the server address and the game folder.
        /// </summary>
        Control BuildSettings()
        {
            var fields = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, RowCount = 2,
                BackColor = Card, Padding = new Padding(S(12), S(8), S(12), S(8)),
                Margin = new Padding(0, 0, 0, S(10))
            };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            serverBox = MakeTextBox(settings.Server);
            // Enter commits the address. SuppressKeyPress keeps the key from reaching the
            // single-line box.
            serverBox.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await ServerChanged(); }
            };
            // Leaving the box also commits the address. ServerChanged does nothing when the
            // normalized text equals the saved server, so repeated Enter and Leave events do not
            // fetch again.
            serverBox.Leave += async (s, e) => await ServerChanged();
            btnCheck = MakeButton("Проверить", false);
            // ServerChanged runs first so a just-typed address is saved. Check then fetches again
            // even when the address did not change.
            btnCheck.Click += async (s, e) => { await ServerChanged(); await Check(false); };

            gameBox = MakeTextBox(settings.GamePath);
            // Read-only because the path is set only by Steam detection in OnStartup or by
            // BrowseGame.
            gameBox.ReadOnly = true;
            btnBrowse = MakeButton("Обзор…", false);
            btnBrowse.Click += (s, e) => BrowseGame();

            fields.Controls.Add(MakeFieldLabel("Сервер"), 0, 0);
            fields.Controls.Add(serverBox, 1, 0);
            fields.Controls.Add(btnCheck, 2, 0);
            fields.Controls.Add(MakeFieldLabel("Папка игры"), 0, 1);
            fields.Controls.Add(gameBox, 1, 1);
            fields.Controls.Add(btnBrowse, 2, 1);
            return fields;
        }

        Control BuildBanner()
        {
            // Hidden until UpdateBanner finds a newer launcher version in the manifest.
            banner = new Panel
            {
                Dock = DockStyle.Fill, Height = S(44),
                BackColor = Color.FromArgb(52, 44, 28), Visible = false,
                Margin = new Padding(0, 0, 0, S(10))
            };
            bannerLabel = new Label
            {
                AutoSize = false, Dock = DockStyle.Fill, ForeColor = Warn,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(S(12), 0, 0, 0)
            };
            btnBanner = MakeButton("Обновить лаунчер", false);
            // The button docks to the right at its own width, and the fill-docked label takes the
            // rest of the panel.
            btnBanner.Dock = DockStyle.Right;
            btnBanner.Click += async (s, e) => await UpdateLauncher();
            banner.Controls.Add(bannerLabel);
            banner.Controls.Add(btnBanner);
            return banner;
        }

        Control BuildTabs()
        {
            var bar = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = false,
                Margin = new Padding(0)
            };
            // The order of these names must match the order of the pages added in BuildPages.
            foreach (var name in new[] { "Моды", "Описание пака", "Журнал" })
            {
                var b = new Button
                {
                    Text = name, AutoSize = true, FlatStyle = FlatStyle.Flat,
                    ForeColor = Muted, BackColor = Bg,
                    Padding = new Padding(S(8), S(3), S(8), S(3)),
                    Margin = new Padding(0, 0, S(4), 0), Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Card;
                b.FlatAppearance.MouseDownBackColor = Card;
                // Copied into a local for each iteration, so each click handler keeps its own
                // index, equal to the button's position in tabButtons.
                int idx = tabButtons.Count;
                b.Click += (s, e) => SelectTab(idx);
                tabButtons.Add(b);
                bar.Controls.Add(b);
            }
            return bar;
        }

        /// <summary>
        /// One host panel holds all three pages stacked on top of each other. SelectTab makes only
        /// one of them visible.
        /// </summary>
        Control BuildPages()
        {
            var host = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Card, Margin = new Padding(0, 0, 0, S(12))
            };

            // Моды
            var modsPage = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Card
            };
            modsPage.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The grid takes the remaining height, and the details pane keeps a fixed scaled
            // height of 150 px.
            modsPage.RowStyles.Add(new RowStyle(SizeType.Absolute, S(150)));
            grid = BuildGrid();
            details = MakeRichBox();
            details.BackColor = Color.FromArgb(27, 29, 35);
            modsPage.Controls.Add(grid, 0, 0);
            modsPage.Controls.Add(Padded(details), 0, 1);

            readmeBox = MakeRichBox();
            readmeBox.Font = new Font("Consolas", 9.5f);
            logBox = MakeRichBox();
            logBox.Font = new Font("Consolas", 9f);

            // The order mods, readme, log matches the tab buttons. The readme and log boxes are
            // wrapped in Padded so their text does not touch the edges.
            foreach (var p in new[] { modsPage, Padded(readmeBox), Padded(logBox) })
            {
                p.Dock = DockStyle.Fill;
                p.Visible = false;
                tabPages.Add(p);
                host.Controls.Add(p);
            }
            // This relies on BuildTabs having run first, which BuildUi ensures. Otherwise
            // tabButtons would be empty and tabButtons[i] would be out of range.
            SelectTab(0);
            return host;
        }

        /// <summary>
        /// A read-only, unsortable, single-row-select grid. Only the checkbox column can be edited.
        /// </summary>
        DataGridView BuildGrid()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, BackgroundColor = Card, BorderStyle = BorderStyle.None,
                GridColor = Line, RowHeadersVisible = false, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                AllowUserToOrderColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, EnableHeadersVisualStyles = false,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = S(34),
                Margin = new Padding(0)
            };
            g.RowTemplate.Height = S(36);
            g.DefaultCellStyle.BackColor = Card;
            g.DefaultCellStyle.ForeColor = Ink;
            g.DefaultCellStyle.SelectionBackColor = Selected;
            g.DefaultCellStyle.SelectionForeColor = Ink;
            g.DefaultCellStyle.Padding = new Padding(S(6), 0, S(6), 0);
            g.ColumnHeadersDefaultCellStyle.BackColor = Card;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Card;
            g.ColumnHeadersDefaultCellStyle.SelectionForeColor = Muted;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f);
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(S(6), 0, S(6), 0);

            // The checkbox column must stay at index 0, because the dirty-state and value-change
            // handlers and AddRow find it by that index.
            var on = new DataGridViewCheckBoxColumn
            {
                Name = "on", HeaderText = "Вкл", Width = S(48), FlatStyle = FlatStyle.Flat
            };
            on.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            on.DefaultCellStyle.Padding = new Padding(0);
            on.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            g.Columns.Add(on);
            // A width of 0 makes the name column fill the space left over by the fixed-width
            // columns.
            AddTextColumn(g, "name", "Мод", 0);
            AddTextColumn(g, "installed", "Установлен", 100);
            AddTextColumn(g, "server", "На сервере", 100);
            AddTextColumn(g, "date", "Загружен на сервер", 140);
            AddTextColumn(g, "status", "Статус", 150);
            foreach (DataGridViewColumn c in g.Columns)
                c.SortMode = DataGridViewColumnSortMode.NotSortable;

            // A checkbox cell normally stays in edit mode until focus leaves it. Committing as
            // soon as it turns dirty makes CellValueChanged fire on the click itself.
            g.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (g.IsCurrentCellDirty && g.CurrentCell != null && g.CurrentCell.ColumnIndex == 0)
                    g.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            g.CellValueChanged += (s, e) =>
            {
                // Skips rows being rebuilt from code, the header row (index -1) and every column
                // except the checkbox.
                if (populating || e.RowIndex < 0 || e.ColumnIndex != 0) return;
                // AddRow stores the package id in the row's Tag.
                string id = (string)g.Rows[e.RowIndex].Tag;
                // A null or non-bool value counts as unchecked.
                bool want = g.Rows[e.RowIndex].Cells[0].Value is bool b && b;
                // Deferred with BeginInvoke so the grid finishes its own value-change handling
                // before ToggleMod clears and rebuilds the rows.
                BeginInvoke(new Action(async () => await ToggleMod(id, want)));
            };
            // This also fires while ShowManifest clears and restores the selection. ShowDetails
            // reads the current row again each time.
            g.SelectionChanged += (s, e) => ShowDetails();
            return g;
        }

        /// <summary>
        /// The width is given in 96-DPI pixels and scaled with S. A width of 0 switches the column
        /// to Fill mode instead.
        /// </summary>
        void AddTextColumn(DataGridView g, string name, string header, int width)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, ReadOnly = true };
            if (width == 0) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            else c.Width = S(width);
            g.Columns.Add(c);
        }

        /// <summary>
        /// Four columns: mods switch, a stretching status area, Update and Play. Only column 1 is
        /// percent-sized.
        /// </summary>
        Control BuildBottom()
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 4, RowCount = 1,
                Margin = new Padding(0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            modsEnabled = new CheckBox
            {
                Text = "Моды включены", AutoSize = true, ForeColor = Ink,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, S(16), 0),
                Cursor = Cursors.Hand
            };
            new ToolTip().SetToolTip(modsEnabled,
                "Снимите галочку, чтобы сыграть без модов, ничего не удаляя.\n" +
                "Настройка в doorstop_config.ini, действует со следующего запуска игры.");
            // This also fires when RefreshDoorstop sets Checked from code. ToggleAllMods returns
            // at once while populating is true.
            modsEnabled.CheckedChanged += (s, e) => ToggleAllMods();

            var statusBox = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, AutoSize = true,
                Margin = new Padding(0, 0, S(12), 0), Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            statusBox.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            statusBox.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            statusLabel = new Label
            {
                AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 0, 0, S(5)), Text = ""
            };
            progTrack = new Panel
            {
                Height = S(5), Dock = DockStyle.Top, BackColor = Line, Margin = new Padding(0)
            };
            // SetProgress sets its width as a share of the track width. A width of 0 means an
            // empty bar.
            progFill = new Panel { Width = 0, Dock = DockStyle.Left, BackColor = Accent };
            progTrack.Controls.Add(progFill);
            statusBox.Controls.Add(statusLabel, 0, 0);
            statusBox.Controls.Add(progTrack, 0, 1);

            btnUpdate = MakeButton("Обновить", false);
            btnUpdate.Height = S(44);
            btnUpdate.Margin = new Padding(0, 0, S(8), 0);
            // Update fetches the manifest and applies it without launching. Play does the same and
            // then launches the game through Steam.
            btnUpdate.Click += async (s, e) => await RunSync(true, false);

            btnPlay = MakeButton("ОБНОВИТЬ И ИГРАТЬ", true);
            btnPlay.Height = S(44);
            btnPlay.Margin = new Padding(0);
            btnPlay.Click += async (s, e) => await RunSync(true, true);

            row.Controls.Add(modsEnabled, 0, 0);
            row.Controls.Add(statusBox, 1, 0);
            row.Controls.Add(btnUpdate, 2, 0);
            row.Controls.Add(btnPlay, 3, 0);
            return row;
        }

        // ------------------------------------------------------------ widgets

        TextBox MakeTextBox(string text)
        {
            // Fills its table cell, with scaled margins matching the field labels.
            return new TextBox
            {
                Text = text, Dock = DockStyle.Fill, BackColor = Bg, ForeColor = Ink,
                BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(S(8), S(4), S(8), S(4))
            };
        }

        Label MakeFieldLabel(string text)
        {
            return new Label
            {
                Text = text, AutoSize = true, ForeColor = Muted,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, S(4), 0)
            };
        }

        /// <summary>
        /// Primary buttons use the accent colors and a larger semibold font. Other buttons inherit
        /// the form's font.
        /// </summary>
        Button MakeButton(string text, bool primary)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                BackColor = primary ? Accent : Line,
                ForeColor = primary ? AccentInk : Ink,
                Padding = new Padding(S(14), S(3), S(14), S(3)),
                Margin = new Padding(0, S(2), 0, S(2)),
                Font = primary ? new Font("Segoe UI Semibold", 10.5f) : Font
            };
            b.FlatAppearance.BorderSize = 0;
            // Hover gets a lighter color of the same base, because the flat style has no border to
            // show focus.
            b.FlatAppearance.MouseOverBackColor = primary
                ? Color.FromArgb(118, 222, 150) : Color.FromArgb(62, 67, 79);
            return b;
        }

        RichTextBox MakeRichBox()
        {
            return new RichTextBox
            {
                ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Card, ForeColor = Ink,
                ScrollBars = RichTextBoxScrollBars.Vertical, DetectUrls = false,
                Margin = new Padding(0)
            };
        }

        /// <summary>
        /// The wrapper takes the inner control's background, so the padding looks like part of the
        /// box. It returns the wrapper, not the inner control.
        /// </summary>
        Control Padded(Control inner)
        {
            var p = new Panel
            {
                Dock = DockStyle.Fill, BackColor = inner.BackColor, Margin = new Padding(0),
                Padding = new Padding(S(14), S(10), S(6), S(6))
            };
            inner.Dock = DockStyle.Fill;
            p.Controls.Add(inner);
            return p;
        }

        /// <summary>
        /// Highlights button idx and shows page idx. An index outside the range hides every page
        /// and dims every button.
        /// </summary>
        void SelectTab(int idx)
        {
            for (int i = 0; i < tabPages.Count; i++)
            {
                tabPages[i].Visible = i == idx;
                tabButtons[i].ForeColor = i == idx ? Ink : Muted;
                tabButtons[i].BackColor = i == idx ? Card : Bg;
            }
        }

        void SetBusy(bool on)
        {
            // The grid and the mods switch are disabled too, so no toggle can start a second sync
            // while one is running.
            busy = on;
            // The server box too: a server committed while busy would not be fetched.
            foreach (var b in new Control[] { serverBox, btnCheck, btnBrowse, btnUpdate, btnPlay, btnBanner })
                b.Enabled = !on;
            grid.Enabled = !on;
            // The switch is enabled only when Doorstop reports a definite state (not null) for the
            // current game folder.
            modsEnabled.Enabled = !on && Doorstop.IsEnabled(settings.GamePath) != null;
            Cursor = on ? Cursors.AppStarting : Cursors.Default;
        }

        void SetStatus(string text, Color color)
        {
            statusLabel.Text = text;
            statusLabel.ForeColor = color;
        }

        void SetProgress(int done, int total)
        {
            // The bar width is done/total of the track width, with done capped at total and a
            // non-positive total emptying the bar. For example, a 400 px track with 3 of 4 gives
            // 300 px. The long cast keeps width × done from overflowing int when done is large.
            progFill.Width = total <= 0 ? 0 : (int)((long)progTrack.ClientSize.Width * Math.Min(done, total) / total);
        }

        /// <summary>
        /// Writes each message to the log tab with a time stamp, and to launcher.log in the cache
        /// folder with the date added as well.
        /// </summary>
        void Log(string msg)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + msg;
            logBox.AppendText(line + "\n");
            // Errors creating or appending to the log file are swallowed, so a failing file write
            // does not interrupt the operation that was logging.
            try
            {
                System.IO.Directory.CreateDirectory(Settings.CacheDir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(Settings.CacheDir, "launcher.log"),
                    DateTime.Now.ToString("yyyy-MM-dd ") + line + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Builds a new Syncer for each operation from the current server and game path, so later
        /// changes to settings are picked up.
        /// </summary>
        Syncer MakeSyncer()
        {
            // Syncer methods are called inside Task.Run, so these callbacks post to the UI thread
            // with BeginInvoke rather than touching controls directly.
            return new Syncer(settings.Server, settings.GamePath)
            {
                OnLog = msg => BeginInvoke(new Action(() => Log(msg))),
                OnProgress = (done, total, text) => BeginInvoke(new Action(() =>
                {
                    SetProgress(done, total);
                    SetStatus(text, Muted);
                }))
            };
        }

        void RefreshDoorstop()
        {
            // Null means the state could not be determined. The switch then shows as checked but
            // stays disabled.
            bool? on = Doorstop.IsEnabled(settings.GamePath);
            // Guarded so that setting Checked here does not run ToggleAllMods and write the state
            // it just read back to the config.
            populating = true;
            modsEnabled.Checked = on ?? true;
            populating = false;
            modsEnabled.Enabled = on != null && !busy;
            // Only a definite false turns the switch amber and changes its label.
            modsEnabled.ForeColor = on == false ? Warn : Ink;
            modsEnabled.Text = on == false ? "Моды выключены" : "Моды включены";
        }

        // ------------------------------------------------------------ startup

        async Task OnStartup()
        {
            // Order of work: find the game through Steam if no valid folder is saved, show the
            // cached manifest so the grid fills before any network call, then check the server.
            Log("Лаунчер " + Program.Version + " запущен");
            if (string.IsNullOrEmpty(settings.GamePath) || !System.IO.Directory.Exists(settings.GamePath))
            {
                // Steam detection runs only when the saved path is empty or the folder no longer
                // exists.
                var found = Steam.FindGame();
                if (found != null)
                {
                    settings.GamePath = found;
                    gameBox.Text = found;
                    settings.Save();
                    Log("Игра найдена: " + found);
                }
            }
            manifest = Syncer.LoadCachedManifest();
            ShowManifest();
            RefreshDoorstop();

            // If the server is also empty, the next status replaces this message.
            if (string.IsNullOrEmpty(settings.GamePath))
                SetStatus("Не нашёл игру через Steam — укажите папку игры кнопкой «Обзор…»", Warn);
            // With no server address, no network call is made and focus goes to the address box.
            if (settings.Server.Length == 0)
            {
                SetStatus("Впишите адрес сервера (например 192.168.1.50:8080) и нажмите «Проверить»", Warn);
                serverBox.Focus();
                return;
            }
            // The startup check is the only place that passes true, which makes it offer a
            // launcher update afterwards.
            await Check(true);
        }

        async Task ServerChanged()
        {
            // The text is normalized before comparing, so formatting differences alone do not
            // count as a change. The box is then rewritten with the normalized form.
            string server = Syncer.NormalizeServer(serverBox.Text);
            if (server == settings.Server) return;
            settings.Server = server;
            serverBox.Text = server;
            settings.Save();
            Log("Сервер: " + server);
            // The old server's manifest is dropped, and the prompt flag is reset so the new server
            // can offer its own launcher build.
            manifest = null;
            launcherPrompted = false;
            await Check(false);
        }

        async Task Check(bool startup)
        {
            // Does nothing while another operation runs or when no server is set.
            if (busy || settings.Server.Length == 0) return;
            SetBusy(true);
            SetStatus("Подключение к серверу…", Muted);
            try
            {
                var syncer = MakeSyncer();
                // The fetch runs on a pool thread. The result is assigned after the await, back on
                // the UI thread.
                manifest = await Task.Run(() => syncer.FetchManifest());
                ShowManifest();
                // Counts packages that need work: status neither UpToDate nor Disabled.
                int need = CountPending();
                SetStatus(need == 0 ? "Всё актуально" : $"Нужно обновить модов: {need} — нажмите «Обновить»",
                    need == 0 ? Accent : Warn);
                Log($"Манифест получен: модов {manifest.Packages.Count}, требуют обновления: {need}");
            }
            catch (Exception e)
            {
                Log(e.Message);
                SetStatus(e.Message, Bad);
                // On failure, the previous manifest (the cached one or an earlier fetch) stays in
                // place and the grid is redrawn from it.
                ShowManifest();
            }
            finally
            {
                SetBusy(false);
                SetProgress(0, 0);
            }
            // Runs after finally has cleared busy, because UpdateLauncher returns at once while
            // busy is set.
            if (startup) await OfferLauncherUpdate();
        }

        async Task RunSync(bool fetch, bool play)
        {
            if (busy) return;
            // Commits any edited address first. If it changed, this also runs a Check before the
            // sync starts.
            await ServerChanged();
            // Stops when no valid game folder is set and the user does not pick one in the dialog.
            if (!EnsureGameDir()) return;

            SetBusy(true);
            // Set only after Apply succeeds. The launch happens after finally, so the form is no
            // longer busy when Steam starts.
            bool doPlay = false;
            try
            {
                // ToggleMod passes fetch = false to reuse the current manifest. A null manifest
                // forces a fetch anyway.
                if (fetch || manifest == null)
                {
                    SetStatus("Подключение к серверу…", Muted);
                    var fetcher = MakeSyncer();
                    try { manifest = await Task.Run(() => fetcher.FetchManifest()); ShowManifest(); }
                    catch (Exception e)
                    {
                        Log(e.Message);
                        // For a plain update, the error goes to the outer catch. For Play, the
                        // user may still launch with the mods already installed.
                        if (!play) throw;
                        var r = MessageBox.Show(this,
                            e.Message + "\n\nЗапустить игру с теми модами, что уже установлены?",
                            "Сервер недоступен", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (r == DialogResult.Yes) Steam.Launch();
                        SetStatus("Сервер недоступен", Bad);
                        // Returning inside try still runs finally, so busy, progress and the grid
                        // are reset.
                        return;
                    }
                }

                // Copied to a local so the worker uses this snapshot even if the field is replaced
                // later.
                var m = manifest;
                // A case-insensitive copy of the disabled ids is passed to the worker, so the
                // worker does not share the settings collection.
                var disabled = new HashSet<string>(settings.Disabled, StringComparer.OrdinalIgnoreCase);
                var syncer = MakeSyncer();
                SyncResult result = await Task.Run(() => syncer.Apply(m, disabled));
                Log(result.Summary);
                SetStatus(result.Summary, Accent);
                doPlay = play;
            }
            catch (Exception e)
            {
                Log("Ошибка: " + e.Message);
                SetStatus(e.Message, Bad);
            }
            finally
            {
                SetBusy(false);
                SetProgress(0, 0);
                // The grid and the mods switch are redrawn after success and after failure alike,
                // because Apply may have changed files before an error.
                ShowManifest();
                RefreshDoorstop();
            }

            if (doPlay)
            {
                // A turned-off doorstop does not block the launch. It is only noted in the log.
                if (Doorstop.IsEnabled(settings.GamePath) == false)
                    Log("Внимание: моды выключены галочкой — игра запустится без них");
                SetStatus("Запускаю игру через Steam…", Accent);
                Log("Запуск игры");
                try { Steam.Launch(); }
                catch (Exception e) { SetStatus("Не удалось запустить Steam: " + e.Message, Bad); }
            }
        }

        bool EnsureGameDir()
        {
            // A valid folder means a non-empty path that exists on disk.
            if (!string.IsNullOrEmpty(settings.GamePath) && System.IO.Directory.Exists(settings.GamePath))
                return true;
            MessageBox.Show(this, "Укажите папку игры: нажмите «Обзор…» и выберите файл «Super Battle Golf.exe».",
                "Папка игры не найдена", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The dialog may be cancelled, so the folder is checked again instead of assuming it
            // was set.
            BrowseGame();
            return !string.IsNullOrEmpty(settings.GamePath) && System.IO.Directory.Exists(settings.GamePath);
        }

        void BrowseGame()
        {
            using (var d = new OpenFileDialog())
            {
                d.Title = "Выберите Super Battle Golf.exe";
                // The first filter matches only the game's executable. The second allows any .exe.
                d.Filter = "Super Battle Golf|Super Battle Golf.exe|Программы (*.exe)|*.exe";
                d.CheckFileExists = true;
                if (System.IO.Directory.Exists(settings.GamePath))
                    d.InitialDirectory = settings.GamePath;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The game folder is the directory that contains the chosen executable.
                settings.GamePath = System.IO.Path.GetDirectoryName(d.FileName);
            }
            gameBox.Text = settings.GamePath;
            settings.Save();
            Log("Папка игры: " + settings.GamePath);
            // Install state and doorstop state are read from the game folder, so both are redrawn
            // for the new path.
            ShowManifest();
            RefreshDoorstop();
        }

        async Task ToggleMod(string id, bool on)
        {
            // With no manifest, or an id the manifest no longer lists, the grid is only redrawn,
            // which puts the checkbox back.
            var pkg = manifest == null ? null : manifest.Find(id);
            if (pkg == null) { ShowManifest(); return; }

            // Required packages cannot be turned off. ShowManifest puts the checkbox back to
            // checked.
            if (pkg.Required && !on)
            {
                MessageBox.Show(this, $"«{pkg.Name}» нужен для работы модов и не выключается.\n" +
                    "Чтобы играть без модов, снимите галочку «Моды включены» внизу.",
                    "Обязательный компонент", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ShowManifest();
                return;
            }

            // Turning a mod on also removes every transitive dependency from Disabled, so the
            // mod's requirements are installed with it.
            if (on)
            {
                settings.Disabled.Remove(id);
                foreach (var dep in AllDeps(pkg)) settings.Disabled.Remove(dep);
            }
            else
            {
                // нужны ли другие моды этому?
                var users = manifest.Packages
                    .Where(p => p.Id != id && !settings.Disabled.Contains(p.Id) &&
                                AllDeps(p).Contains(id, StringComparer.OrdinalIgnoreCase)).ToList();
                // Users are enabled packages whose transitive dependencies include this id.
                // Answering No cancels the whole toggle. Answering Yes disables them along with
                // it.
                if (users.Count > 0)
                {
                    var r = MessageBox.Show(this,
                        $"Без «{pkg.Name}» не работают: {string.Join(", ", users.Select(p => "«" + p.Name + "»"))}.\nВыключить их тоже?",
                        "Зависимости", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r != DialogResult.Yes) { ShowManifest(); return; }
                    foreach (var p in users) settings.Disabled.Add(p.Id);
                }
                settings.Disabled.Add(id);
            }
            // The choice is saved and the grid redrawn before the sync, so the new state shows
            // even if the sync fails.
            settings.Save();
            Log((on ? "Включён " : "Выключен ") + pkg.Name);
            ShowManifest();

            // Applies the change at once using the current manifest, without fetching. This is
            // skipped when no valid game folder is set.
            if (!string.IsNullOrEmpty(settings.GamePath) && System.IO.Directory.Exists(settings.GamePath))
                await RunSync(false, false);
        }

        /// <summary>
        /// Collects every transitive dependency of pkg by breadth-first search through the
        /// manifest. For A→B, B→C and C→B it returns {B, C}, because a failed Add stops a cycle.
        /// Ids missing from the manifest are kept but not expanded. It reads manifest, so callers
        /// need it to be non-null.
        /// </summary>
        HashSet<string> AllDeps(PackageInfo pkg)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>(pkg.Depends);
            while (queue.Count > 0)
            {
                var d = queue.Dequeue();
                if (!set.Add(d)) continue;
                var inner = manifest.Find(d);
                if (inner != null) foreach (var x in inner.Depends) queue.Enqueue(x);
            }
            return set;
        }

        void ToggleAllMods()
        {
            // Ignores Checked changes made from code by RefreshDoorstop.
            if (populating) return;
            try
            {
                Doorstop.SetEnabled(settings.GamePath, modsEnabled.Checked);
                Log(modsEnabled.Checked ? "Моды включены (doorstop enabled = true)"
                    : "Моды выключены (doorstop enabled = false)");
                SetStatus(modsEnabled.Checked ? "Моды включены" : "Моды выключены — игра запустится без них",
                    modsEnabled.Checked ? Accent : Warn);
                // If the game is running, a warning replaces the status, because the change takes
                // effect only on the next start.
                if (Syncer.GameRunning(settings.GamePath))
                    SetStatus("Изменение вступит в силу после перезапуска игры", Warn);
            }
            catch (Exception e)
            {
                SetStatus("Не удалось изменить doorstop_config.ini: " + e.Message, Bad);
            }
            // Reads the config again, so the switch shows the real state after both success and
            // failure.
            RefreshDoorstop();
        }

        async Task OfferLauncherUpdate()
        {
            // Prompts only when the manifest names a launcher newer than this build.
            if (manifest == null || manifest.Launcher == null ||
                !SelfUpdate.IsNewer(manifest.Launcher.Version)) return;
            if (launcherPrompted) return;
            // Set before the dialog opens, so answering No also counts as asked.
            launcherPrompted = true;
            var r = MessageBox.Show(this,
                $"Доступна новая версия лаунчера: {manifest.Launcher.Version} (у вас {Program.Version}).\nОбновить сейчас?",
                "Обновление лаунчера", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes) await UpdateLauncher();
        }

        async Task UpdateLauncher()
        {
            if (busy || manifest == null || manifest.Launcher == null) return;
            var info = manifest.Launcher;
            SetBusy(true);
            SetStatus("Скачиваю лаунчер " + info.Version + "…", Muted);
            try
            {
                var syncer = MakeSyncer();
                // At least 1, so the progress division below cannot divide by zero. Progress is
                // scaled to 1000 steps: 5 MB of 10 MB gives 500, which fills half the bar.
                long size = Math.Max(1, info.Size);
                await Task.Run(() => SelfUpdate.Install(syncer, info,
                    got => BeginInvoke(new Action(() => SetProgress((int)(got * 1000 / size), 1000)))));
                Log("Лаунчер обновлён до " + info.Version + ", перезапуск");
                // Closes the form after a successful install. Busy is not cleared on this path.
                Close();
            }
            catch (Exception e)
            {
                Log("Не удалось обновить лаунчер: " + e.Message);
                SetStatus("Не удалось обновить лаунчер: " + e.Message, Bad);
                // Only the failure path clears busy. The success path closes the window instead.
                SetBusy(false);
                SetProgress(0, 0);
            }
        }

        int CountPending()
        {
            if (manifest == null) return 0;
            // Reads the install state from the game folder each time it is called.
            var state = LocalState.Load(settings.GamePath);
            var wanted = Syncer.ComputeWanted(manifest, settings.Disabled);
            return manifest.Packages.Count(p =>
            {
                var st = Syncer.StatusOf(p, wanted.Contains(p.Id), state.Get(p.Id));
                return st != PackageStatus.UpToDate && st != PackageStatus.Disabled;
            });
        }

        // ------------------------------------------------------------ mods page

        void ShowManifest()
        {
            // Remembers the selected package id, so the selection survives the rebuild.
            string selected = grid.CurrentRow != null ? grid.CurrentRow.Tag as string : null;
            var state = LocalState.Load(settings.GamePath);
            populating = true;
            // Runs with populating set, so clearing and adding checkbox rows does not start
            // ToggleMod.
            grid.Rows.Clear();

            if (manifest != null)
            {
                serverInfo.Text = (manifest.ServerName.Length > 0 ? manifest.ServerName : "Сервер")
                    + "\nобновлён " + Fmt.Date(manifest.UpdatedAt);

                // Decides which rows show as checked, from the manifest and the Disabled list.
                var wanted = Syncer.ComputeWanted(manifest, settings.Disabled);
                foreach (var pkg in manifest.Packages)
                    AddRow(pkg.Id, pkg.Name, pkg, wanted.Contains(pkg.Id), state.Get(pkg.Id));
                // Installed packages that the manifest no longer lists get an extra row with no
                // package info and unchecked. StatusOf decides their status.
                foreach (var inst in state.Packages.Values)
                    if (manifest.Find(inst.Id) == null)
                        AddRow(inst.Id, inst.Name.Length > 0 ? inst.Name : inst.Id, null, false, inst);

                readmeBox.Text = manifest.Readme.Length > 0
                    ? manifest.Readme.Replace("\r\n", "\n")
                    : "Описание пака не загружено на сервер.";
                UpdateBanner();
            }
            else
            {
                serverInfo.Text = "нет данных с сервера";
                // Without a manifest, installed packages are listed as checked. AddRow makes their
                // checkboxes read-only and shows "no connection".
                foreach (var inst in state.Packages.Values)
                    AddRow(inst.Id, inst.Name.Length > 0 ? inst.Name : inst.Id, null, true, inst);
            }
            populating = false;
            // Restores the earlier selection by Tag. The current cell is set to the name cell, not
            // the checkbox.
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows)
                if (selected != null && (string)row.Tag == selected)
                {
                    grid.CurrentCell = row.Cells[1];
                    row.Selected = true;
                }
            ShowDetails();
        }

        /// <summary>
        /// Adds one grid row and colors it. pkg is null for rows that exist only in the local
        /// install state.
        /// </summary>
        void AddRow(string id, string name, PackageInfo pkg, bool wanted, InstalledPackage installed)
        {
            string statusText;
            Color statusColor;
            if (manifest == null)
            {
                statusText = "нет связи с сервером";
                statusColor = Muted;
            }
            else
            {
                // The status is derived from the server package, whether it is wanted, and the
                // installed record.
                switch (Syncer.StatusOf(pkg, wanted, installed))
                {
                    case PackageStatus.UpToDate:        statusText = "✓ Актуален"; statusColor = Accent; break;
                    case PackageStatus.UpdateAvailable: statusText = "↑ Есть обновление"; statusColor = Warn; break;
                    case PackageStatus.NotInstalled:    statusText = "↓ Не установлен"; statusColor = Warn; break;
                    case PackageStatus.WillDisable:     statusText = "Будет выключен"; statusColor = Warn; break;
                    case PackageStatus.RemovedOnServer: statusText = "Удалён с сервера"; statusColor = Bad; break;
                    default:                            statusText = "Выключен"; statusColor = Muted; break;
                }
            }
            bool required = pkg != null && pkg.Required;
            // The values must follow the column order: on, name, installed, server, date, status.
            int i = grid.Rows.Add(
                wanted,
                required ? name + "  (обязательный)" : name,
                installed != null ? installed.Version + (installed.Build > 0 ? "  #" + installed.Build : "") : "—",
                pkg != null ? pkg.Version + (pkg.Build > 0 ? "  #" + pkg.Build : "") : "—",
                pkg != null ? Fmt.Date(pkg.UploadedAt) : "",
                statusText);
            var row = grid.Rows[i];
            row.Tag = id;
            var statusStyle = row.Cells["status"].Style;
            statusStyle.ForeColor = statusColor;
            statusStyle.SelectionForeColor = statusColor;
            // The names of unwanted mods are dimmed, also when the row is selected.
            if (!wanted)
            {
                row.Cells["name"].Style.ForeColor = Muted;
                row.Cells["name"].Style.SelectionForeColor = Muted;
            }
            // Required packages, local-only rows and any row shown without a manifest cannot be
            // toggled from the grid.
            if (required || pkg == null || manifest == null)
                row.Cells[0].ReadOnly = true;
        }

        /// <summary>
        /// Redraws the details pane for the current row. It reads the local state from disk on each
        /// call.
        /// </summary>
        void ShowDetails()
        {
            details.Clear();
            string id = grid.CurrentRow != null ? grid.CurrentRow.Tag as string : null;
            if (id == null)
            {
                AppendDetails("Выберите мод, чтобы увидеть описание и историю версий.", Muted, false);
                return;
            }
            var pkg = manifest == null ? null : manifest.Find(id);
            var installed = LocalState.Load(settings.GamePath).Get(id);

            // The title falls back from the server name to the installed name, then to the bare
            // id.
            AppendDetails((pkg != null ? pkg.Name : (installed != null ? installed.Name : id)) + "\n", Ink, true);
            string meta = id;
            if (pkg != null && pkg.Depends.Count > 0)
                meta += " · нужен " + string.Join(", ", pkg.Depends);
            AppendDetails(meta + "\n", Muted, false);
            if (pkg != null && pkg.Description.Length > 0)
            {
                AppendDetails(pkg.Description + "\n", Ink, false);
            }
            if (pkg != null)
            {
                AppendDetails($"\nНа сервере: {pkg.Version} (сборка #{pkg.Build}) от {Fmt.Date(pkg.UploadedAt)}, " +
                    $"{Fmt.Size(pkg.Files.Sum(f => f.Size))}\n", Muted, false);
            }
            if (installed != null)
                AppendDetails($"Установлено: {installed.Version} (сборка #{installed.Build}) от {Fmt.Date(installed.UploadedAt)}, " +
                    $"поставлено {Fmt.Date(installed.InstalledAt)}\n", Muted, false);
            if (pkg != null && pkg.History.Count > 0)
            {
                AppendDetails("\nИстория версий\n", Ink, true);
                foreach (var h in pkg.History)
                    AppendDetails($"  {h.Version}  #{h.Build}  {Fmt.Date(h.UploadedAt)}" +
                        (h.Changelog.Length > 0 ? "  — " + h.Changelog.Replace("\n", " ") : "") + "\n", Muted, false);
            }
            // Scrolls back to the top after appending, so the title is what the user sees first.
            details.SelectionStart = 0;
            details.ScrollToCaret();
        }

        /// <summary>
        /// Moves the caret to the end with an empty selection, so the color and font apply only to
        /// the text appended next.
        /// </summary>
        void AppendDetails(string text, Color color, bool bold)
        {
            details.SelectionStart = details.TextLength;
            details.SelectionLength = 0;
            details.SelectionColor = color;
            details.SelectionFont = new Font(details.Font, bold ? FontStyle.Bold : FontStyle.Regular);
            details.AppendText(text);
        }

        void UpdateBanner()
        {
            // Called only from ShowManifest's manifest branch. It hides the banner when the
            // manifest names no newer launcher.
            bool news = manifest != null && manifest.Launcher != null &&
                        SelfUpdate.IsNewer(manifest.Launcher.Version);
            banner.Visible = news;
            if (news)
                bannerLabel.Text = "Доступна новая версия лаунчера " + manifest.Launcher.Version +
                                   " (у вас " + Program.Version + ")";
        }
    }
}
