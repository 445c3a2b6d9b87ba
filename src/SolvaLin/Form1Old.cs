/*
 * Loads a delimited log (comma, tab, semicolon or pipe) into a DataTable whose columns are all
 * strings. It then plots a scrollable window of rows against a chosen X column in a dark-themed
 * chart, with a linked grid underneath. PrescanCsv and LoadToDataTable settle the delimiter and
 * header, PopulateColumnSelectors fills the X box and the Y check list, and RefreshChart rebuilds
 * every series from the window chosen by the slider and the row-count box. RefreshChart puts an
 * RPM column on the left axis and all other checked columns on the right. It also stores the
 * plotted X values and their source rows in shared fields, which the hover crosshair, value tags
 * and grid sync read, so it must run again after any change to the table or window. The last
 * checked Y columns and the watch folder persist in a small hand-written JSON file, and a
 * FileSystemWatcher offers to load new CSV files that appear in the watched folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.VisualBasic.FileIO;
using SolvaLin.Properties;

namespace SolvaLin
{
    /// <summary>
    /// Main window that owns the loaded table, the chart, grid and selectors, and all view state.
    /// Every handler runs on the UI thread except the watcher callbacks, which lock the seen set
    /// and post their work back with BeginInvoke.
    /// </summary>
    public class Form1Old : Form
    {
        /// <summary>
        /// Base window title. UpdateFormTitleWithFileInfo appends the file name and age to it, and
        /// falls back to this alone if anything fails.
        /// </summary>
        public static string appName = "SolvaLin";
        /// <summary>
        /// Substring patterns that AutoCheckCommonSeries checks when no saved Y name exists in the
        /// new file. Matching ignores case and looks for containment, so "RPM" also checks a column
        /// like "Engine RPM", and "Throttle" also checks "Throttle Plate".
        /// </summary>
        private static readonly string[] _defaultYFavorites = new[]
{
    "RPM",
    "Manifold",
    "Throttle",
    "Throttle Plate",
    "Knock Retard",
    "G/s"
};

        /// <summary>
        /// Counts delimiter-separated fields and ignores delimiters inside double quotes; a doubled
        /// quote inside a quoted field is stepped over as an escape. Example with ',': the line
        /// a,"b,c",d gives 3, because the comma between b and c lies inside quotes. An empty line,
        /// or one without the delimiter, returns 1.
        /// </summary>
        private static int CountFields(string line, char delim)
        {
            bool inQuotes = false;
            int fields = 1;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { i++; } // escaped ""
                    else inQuotes = !inQuotes;
                }
                else if (c == delim && !inQuotes) fields++;
            }
            return fields;
        }
        /// <summary>
        /// Set while CenterChartOnRow drives a refresh. RefreshChart then skips re-selecting the
        /// window's last row, so the grid row the user just picked stays selected.
        /// </summary>
        bool _inGridToChartSync = false;
        private byte[] _lastSnapshotPng;  // snapshot captured at right-click
        /// <summary>
        /// Per-series value tags created on every mouse move. ClearHoverValueAnnotations removes
        /// them from the chart before new ones are added, so they do not pile up.
        /// </summary>
        private readonly List<TextAnnotation> _hoverValueAnns = new List<TextAnnotation>();
        /// <summary>
        /// Names of the checked Y columns. The list is rebuilt after each check change, saved to
        /// settings, and restored by name when a new file loads.
        /// </summary>
        private readonly List<string> _lastCheckedY = new List<string>();
        /// <summary>
        /// The loaded log. Every column is typed string, so each numeric use goes through
        /// TryParseLooseDouble. ResetForNewFile sets it back to null.
        /// </summary>
        private DataTable _table;
        /// <summary>
        /// Indexed by table row. A cell that will not parse gives NaN, and values are divided by
        /// 1000 when the time column's name contains "ms".
        /// </summary>
        private double[] _timeSeconds;     // X = time (s) if column looks like Time/ms
        /// <summary>
        /// Column treated as time: the first whose trimmed name matches ^time\b, otherwise the
        /// first column. RefreshChart compares the X choice against it to decide whether to use
        /// _timeSeconds.
        /// </summary>
        private string _timeColumnName;
        private double[] _lastPlottedX;    // X values actually used in chart (time or chosen column)
        /// <summary>
        /// Both arrays have the same length and leave out rows whose X did not parse.
        /// NearestPlottedRowIndex maps a hover X back to a table row through them.
        /// </summary>
        private int[] _lastPlottedRows;    // mapping: plotted index -> original table row index
        /// <summary>
        /// Rows shown at once. It follows nudWindow (50 to 500000), and RefreshChart clamps it to
        /// the row count.
        /// </summary>
        private int _windowRows = 500;
        private int _downsampleEvery = 1;
        /// <summary>
        /// Columns whose first ten rows parse as numbers. PopulateColumnSelectors fills it, and
        /// FindRpmColumn searches it.
        /// </summary>
        private readonly List<string> _numericColumns = new List<string>();
        /// <summary>
        /// Folder watched for new CSV files. It is loaded from and saved to settings, and is null
        /// or empty when none is chosen.
        /// </summary>
        private string _watchFolder;
        /// <summary>
        /// Active watcher on *.csv in _watchFolder. RestartWatcher replaces it, and OnFormClosing
        /// disposes it.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Full paths already present or already offered, compared ignoring case. The watcher
        /// thread reads it and the UI thread writes it, so every access locks the set.
        /// </summary>
        private readonly HashSet<string> _seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Settings storage (%LocalAppData%\SolvaLin\settings.json)
        private readonly string _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolvaLin", "settings.json");
        // ======== RIGHT-CLICK MENU + SAVE PHOTO ========
        private ContextMenuStrip _chartMenu;
        /// <summary>
        /// Only item of the chart's right-click menu. Clicking it writes the snapshot taken at the
        /// right-click.
        /// </summary>
        private ToolStripMenuItem _miSavePhoto;
        private Point _lastChartMousePt;   // chart-local coordinates of the right-click

        private string _currentFilePath; // full path of the CSV currently shown (for Save dialog default)
        /// <summary>
        /// First and last table rows actually plotted. _lastEnd below _lastStart (the reset pair 0
        /// and -1) means nothing is plotted, and Chart_MouseMove checks this before drawing the
        /// crosshair.
        /// </summary>
        private int _lastStart = 0;
        private int _lastEnd = -1;
        /// <summary>
        /// X column used by the last refresh. BuildTimeLabel reads it when the X axis is not time.
        /// </summary>
        private string _lastXCol;
        /// <summary>
        /// X values of the first and last plotted points. They map a fraction of the chart width to
        /// an X value when the axis cannot convert pixels: with 10.0 and 20.0 stored, a point at
        /// 25% of the width gives 12.5.
        /// </summary>
        private double _lastXFirst = 0;
        private double _lastXLast = 1;
        /// <summary>
        /// True when the last refresh plotted _timeSeconds. BuildTimeLabel then prints "Time = "
        /// followed by the seconds.
        /// </summary>
        private bool _lastXIsTime = true;
        /// <summary>
        /// Set for the length of a slider-driven refresh, so RefreshChart does not move the grid
        /// selection to the window's last row while the user drags.
        /// </summary>
        private bool _inScrollToChartSync = false;
        /// <summary>
        /// Raised while code itself changes the grid selection. Grid_SelectionChanged and
        /// Grid_CurrentCellChanged then return at once, so the chart is not re-centered and no
        /// event loop starts.
        /// </summary>
        private bool _suppressGridSelectionHandlers = false;
        /// <summary>
        /// Makes EnableWheelScroll attach its handlers only once, even though it runs after every
        /// file load.
        /// </summary>
        private bool _wheelScrollEnabled = false;
        /// <summary>
        /// Colors already given to each series name in the current file. ResetForNewFile clears it,
        /// so every file starts again at the first palette entry.
        /// </summary>
        private readonly Dictionary<string, Color> _seriesColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        // Tableau-20-ish on dark background
        private static readonly Color[] _darkPalette = new Color[]
        {
    Color.DeepSkyBlue,        // cyan
    Color.Orange,             // orange
    Color.LimeGreen,          // green
    Color.Violet,             // purple
    Color.Gold,               // yellow
    Color.Tomato,             // red
    Color.MediumTurquoise,    // teal
    Color.Plum,               // magenta-ish
    Color.Khaki,              // light yellow
    Color.Salmon              // & so on; cycled
        };
        // Crosshair (no left-click handlers)
        private VerticalLineAnnotation _vLine;
        /// <summary>
        /// Tag that shows time or the X value at the crosshair. Chart_MouseMove moves and resizes
        /// it on every move; the per-series values are separate annotations stacked below it.
        /// </summary>
        private TextAnnotation _valueTag;

        // UI
        private Chart chart;
        private DataGridView grid;
        /// <summary>
        /// Slider whose Value is the first table row of the plotted window. RefreshChart reads it,
        /// while CenterChartOnRow, the wheel handler and Reset View set it.
        /// </summary>
        private DarkHScrollBar hScroll;
        private ComboBox cboX;
        /// <summary>
        /// Y column choices. Checked items are plotted, and the RPM column among them goes on the
        /// left axis.
        /// </summary>
        private CheckedListBox clbY;
        private NumericUpDown nudWindow;
        private Button btnOpen, btnResetView;
        private Panel top, seriesPanel;
        private bool _syncHoverToGrid = true;  // default "ON"
        private CheckBox chkHoverSync;
        /// <summary>
        /// True while the right-click menu is shown. HideCrosshair then leaves the crosshair and
        /// value tags where they are.
        /// </summary>
        private bool _chartMenuOpen = false;
        private byte[] _lastSnapshotJpeg;
        /// <summary>
        /// JPEG bytes rendered at the right-click, at twice the chart's size. SaveChartAsJpeg
        /// writes these when present; otherwise it saves the live chart.
        /// </summary>
        private byte[] _lastSnapshotJpegHiRes;


        /// <summary>
        /// Builds and themes the controls first. The file named at startup is opened from the Shown
        /// event, so loading happens once the window is displayed. A blank or missing path is
        /// ignored without a message.
        /// </summary>
        public Form1Old(string initialPath = null)
        {
            this.InitializeComponent();
            BuildUi();
            // Besides coloring, ApplyDarkTheme loads settings and starts the watcher, so it must
            // run after BuildUi has created every control it touches.
            ApplyDarkTheme();
            _startupFile = initialPath;

            // When the window is actually shown, load the file from CLI (if any)
            this.Shown += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(_startupFile) && File.Exists(_startupFile))
                    OpenLogFromPath(_startupFile);
            };
        }

        private readonly string _startupFile;
        private bool _suspendRefresh = false;

        /// <summary>
        /// Treats a row as a header when any non-blank cell contains an ASCII letter, after
        /// trimming spaces and a byte-order mark. A purely numeric row such as 0.01,850,12.5
        /// returns false, and so does a row of blanks.
        /// </summary>
        private static bool LooksLikeHeader(string[] cells)
        {
            foreach (var c in cells)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                var t = c.Trim().Trim('\uFEFF');
                if (t.IndexOfAny("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray()) >= 0)
                    return true;
                // Dyno Dreams style hints
                foreach (var hint in new[] { "time", "rpm", "speed", "throttle", "map", "knock" })
                    if (t.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Result of PrescanCsv: the delimiter, the median field count, the index (among non-blank
        /// sampled lines) of the header or first data row, and whether that row looks like a
        /// header.
        /// </summary>
        private sealed class CsvPrescan
        {
            public char Delim;
            public int ColumnCount;
            public int HeaderLineIndex;
            public bool HasHeader;
        }

        /// <summary>
        /// Samples the start of the file and picks the delimiter whose median field count is
        /// largest, counting only lines with more than one field. A tie keeps the earlier candidate
        /// in the order comma, tab, semicolon, pipe. Example: 100 lines with 12 commas each plus a
        /// few with 3 semicolons give comma and 13 fields. A file with no non-blank lines yields
        /// comma, one column and no header.
        /// </summary>
        private static CsvPrescan PrescanCsv(string path)
        {
            // sample first ~500 non-empty lines
            var candidates = new[] { ',', '\t', ';', '|' };
            var lines = new List<string>(256);
            using (var sr = new StreamReader(path))
            {
                // Every line read counts toward the 500, blank or not, so a file with many blank
                // lines yields fewer samples.
                for (int i = 0; i < 500; i++)
                {
                    if (sr.EndOfStream) break;
                    var line = sr.ReadLine();
                    if (line == null) break;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    lines.Add(line);
                }
            }
            // No non-blank lines at all. LoadToDataTable then finds nothing to read and throws
            // "Empty CSV."
            if (lines.Count == 0)
                return new CsvPrescan { Delim = ',', ColumnCount = 1, HeaderLineIndex = 0, HasHeader = false };

            // sep=X as first non-empty (some Excel exports)
            if (lines[0].StartsWith("sep=", StringComparison.OrdinalIgnoreCase) && lines[0].Length >= 5)
            {
                // The character after "sep=" becomes the delimiter when it is one of the four
                // candidates. The header is then taken as the next sampled line, and no column
                // count is computed.
                char m = lines[0][4];
                if (",;\t|".IndexOf(m) >= 0)
                    return new CsvPrescan { Delim = m, ColumnCount = 0, HeaderLineIndex = 1, HasHeader = lines.Count > 1 && LooksLikeHeader(lines[1].Split(m)) };
            }

            char bestDelim = ',';
            int bestCols = 1;
            foreach (var d in candidates)
            {
                // Lines with a single field are left out for each candidate, so notes or preamble
                // lines without that delimiter do not pull its median down.
                var counts = lines.Select(l => CountFields(l, d)).Where(c => c > 1).ToList();
                if (counts.Count == 0) continue;
                counts.Sort();
                // Takes the upper median: sorted counts [3,13,13,13] give index 2, which is 13.
                int med = counts[counts.Count / 2];
                if (med > bestCols) { bestCols = med; bestDelim = d; }
            }

            // header line index: first line with exactly bestCols fields
            int headerIdx = 0;
            // Preamble lines with a different field count are passed over. If no line has exactly
            // bestCols fields, index 0 stays.
            for (int i = 0; i < lines.Count; i++)
                if (CountFields(lines[i], bestDelim) == bestCols) { headerIdx = i; break; }

            // does that header look like a header?
            bool hasHeader;
            // The chosen row is split again with TextFieldParser, so quoted names that contain the
            // delimiter stay whole before the letter test. A null result from ReadFields counts as
            // no fields.
            using (var tfp = new TextFieldParser(new StringReader(lines[headerIdx])))
            {
                tfp.HasFieldsEnclosedInQuotes = true;
                tfp.TextFieldType = FieldType.Delimited;
                tfp.SetDelimiters(bestDelim.ToString());
                var fields = tfp.ReadFields() ?? Array.Empty<string>();
                hasHeader = LooksLikeHeader(fields);
            }

            return new CsvPrescan
            {
                Delim = bestDelim,
                ColumnCount = bestCols,
                HeaderLineIndex = headerIdx,
                HasHeader = hasHeader
            };
        }


        // Tolerant number parse: handles "1234.5", "1,234.5", "1234,5" (eu)
        private static bool TryParseLooseDouble(string s, out double v)
        {
            v = double.NaN;
            if (string.IsNullOrWhiteSpace(s)) return false;

            // Ambiguous case: EU-style decimal with comma and no dot (e.g., "86,7" or "4740,5").
            // It goes first: the invariant parse would read the comma as a thousands separator.
            if (s.IndexOf(',') >= 0 && s.IndexOf('.') < 0)
            {
                // Example: "4740,5" becomes "4740.5" and parses as 4740.5.
                var s2 = s.Replace(',', '.');
                if (double.TryParse(s2, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                    return true;
            }

            // Then invariant
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                return true;

            // Final fallback to current culture
            return double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v);
        }



        /// <summary>
        /// Builds the same UI as the other constructor, but without a startup file or Shown
        /// handler.
        /// </summary>
        public Form1Old()
        {
            InitializeComponent();
            BuildUi();
            ApplyDarkTheme();
        }

        private void InitializeComponent()
        {
        }


        /// <summary>
        /// WinForms docks controls starting from the highest child index. Giving the Fill chart
        /// index 0 makes it take only the space left by the others. Among the bottom-docked
        /// controls, the higher index sits nearer the bottom edge: grid (4) lowest, then the slider
        /// (3), then the series panel (2). Null arguments are skipped.
        /// </summary>
        void ArrangeDockingAndZOrder(Panel topPanel, Chart chartControl, DarkHScrollBar scrollBar, Panel seriesPickerPanel, DataGridView dataGrid)
        {
            if (IsDisposed) return;
            // Layout is suspended while docks and indexes change, and performed once when
            // ResumeLayout(true) runs at the end.
            SuspendLayout();

            if (topPanel != null) topPanel.Dock = DockStyle.Top;
            if (dataGrid != null) dataGrid.Dock = DockStyle.Bottom;
            if (seriesPickerPanel != null) seriesPickerPanel.Dock = DockStyle.Bottom;
            if (scrollBar != null) scrollBar.Dock = DockStyle.Bottom;
            if (chartControl != null) chartControl.Dock = DockStyle.Fill;

            var col = Controls;

            if (chartControl != null) col.SetChildIndex(chartControl, 0);
            if (topPanel != null) col.SetChildIndex(topPanel, 1);
            if (seriesPickerPanel != null) col.SetChildIndex(seriesPickerPanel, 2);
            if (scrollBar != null) col.SetChildIndex(scrollBar, 3);
            if (dataGrid != null) col.SetChildIndex(dataGrid, 4);

            ResumeLayout(true);
        }



        /// <summary>
        /// Creates every control and wires its events in the order layout needs: top panel, chart
        /// with axes and annotations, grid, series panel with the Y list and context menu, slider,
        /// then the docking fix-ups and the top-right extras. The chart, its area and the
        /// annotations must exist before ApplyDarkTheme and EnsureAnnotations run.
        /// </summary>
        private void BuildUi()
        {

            this.Icon = Resources.TN1;

            // Fixed position in the top panel. Choosing a folder saves it, restarts the watcher
            // and marks the CSVs already there as seen.
            var btnBrowse = new Button { Text = "Watch Folder…", Left = 780, Top = 6, Width = 120, Height = 28 };
            btnBrowse.Click += (s, e) => ChooseWatchFolder();


            Text = appName;
            Width = 1300;
            Height = 800;
            // Drops are accepted on both the form and the chart, and both go to the same handlers.
            AllowDrop = true;
            Padding = new Padding(0);
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            // ---------- TOP PANEL ----------
            top = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(8),
            };
            Controls.Add(top);
            top.Controls.Add(btnBrowse); // hook for Watch folder


            // Top controls
            btnOpen = new Button
            {
                Text = "Open Log…",
                AutoSize = true,
            };
            btnOpen.Click += (s, e) => OpenLogViaDialog();
            top.Controls.Add(btnOpen);

            var lblX = new Label { Text = "X:", AutoSize = true, Left = 120, Top = 10 };
            top.Controls.Add(lblX);

            cboX = new ComboBox
            {
                Left = 140,
                Top = 6,
                Width = 240,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            cboX.SelectedIndexChanged += CboX_SelectedIndexChanged;
            top.Controls.Add(cboX);

            var lblWin = new Label { Text = "Window (rows):", AutoSize = true, Left = 400, Top = 10 };
            top.Controls.Add(lblWin);

            nudWindow = new NumericUpDown
            {
                Left = 510,
                Top = 6,
                Width = 110,
                Minimum = 50,
                Maximum = 500000,
                Value = _windowRows
            };
            // The slider range and step sizes are recomputed before the replot, so they match the
            // new window by the time RefreshChart reads the slider.
            nudWindow.ValueChanged += (s, e) =>
            {
                _windowRows = (int)nudWindow.Value;
                UpdateScrollbarLimits();
                RefreshChart();
            };
            top.Controls.Add(nudWindow);

            btnResetView = new Button
            {
                Text = "Reset View",
                Left = 640,
                Top = 6,
                Width = 120,
                Height = 28
            };
            // Clears zoom on both axes and jumps back to the first window of rows. The replot also
            // resets the axis limits.
            btnResetView.Click += (s, e) =>
            {
                var chartArea = chart.ChartAreas["area"];
                chartArea.AxisX.ScaleView.ZoomReset(0);
                chartArea.AxisY.ScaleView.ZoomReset(0);

                // Also reset the horizontal slice to start-of-file
                hScroll.Value = 0;

                RefreshChart();
            };
            top.Controls.Add(btnResetView);

            // ---------- CHART (Fill) ----------
            chart = new Chart
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                // Visible border around the plot canvas
                BorderlineDashStyle = ChartDashStyle.Solid,
                BorderlineColor = Color.DimGray,   // lighter gray than the outer dialog border

                AllowDrop = true,
            };

            chart.DragEnter += OnDragEnter;


            chart.DragDrop += OnDragDrop;
            // All code reaches this area by the name "area" or by index 0, so it is expected to
            // stay the chart's only area.
            var area = new ChartArea("area") { BackColor = Color.FromArgb(20, 20, 20) };

            // Bottom (X) axis
            area.AxisX.Title = "Time (s)";
            area.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dot;

            // Left (Y) axis — RPM lives here
            area.AxisY.Title = "RPM";
            area.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
            area.AxisY.LabelStyle.Format = "0";

            // Right (Y2) axis — non-RPM channels live here
            area.AxisY2.Enabled = AxisEnabled.True;
            area.AxisY2.Title = "Other";
            area.AxisY2.MajorGrid.Enabled = false;     // avoid double-grid overlay
            area.AxisY2.LabelStyle.Format = "0";


            chart.ChartAreas.Add(area);
            // Mouse movement drives the crosshair and value tags. When hover sync is on, it also
            // selects the matching grid row.
            chart.MouseMove += Chart_MouseMove;
            // hide the crosshair when the cursor leaves the chart
            chart.MouseLeave += (s, e) => HideCrosshair();
            Controls.Add(chart);

            // 1) Zoom & pan (slider dragging)
            area.AxisX.ScaleView.Zoomable = true;
            // Cursor selection lets a left drag mark a range on each axis.
            // Chart_SelectionRangeChanged turns that range into a zoom and clears the marked box.
            area.CursorX.IsUserEnabled = true;
            area.CursorX.IsUserSelectionEnabled = true;
            area.CursorX.LineColor = Color.Silver;
            area.CursorX.SelectionColor = Color.FromArgb(60, Color.DeepSkyBlue);

            area.AxisY.ScaleView.Zoomable = true;
            area.CursorY.IsUserEnabled = true;
            area.CursorY.IsUserSelectionEnabled = true;
            area.CursorY.LineColor = Color.Silver;
            area.CursorY.SelectionColor = Color.FromArgb(60, Color.DeepSkyBlue);

            // 2) Axis scrollbars (visible), dark-themed
            area.AxisX.ScrollBar.Enabled = true;
            area.AxisX.ScrollBar.ButtonColor = Color.DimGray;
            area.AxisX.ScrollBar.BackColor = Color.FromArgb(40, 40, 40);

            area.AxisY.ScrollBar.Enabled = true;
            area.AxisY.ScrollBar.ButtonColor = Color.DimGray;
            area.AxisY.ScrollBar.BackColor = Color.FromArgb(40, 40, 40);

            // Mouse interactions (drag to zoom, reset on double-click)
            chart.SelectionRangeChanged += Chart_SelectionRangeChanged;
            // Double-click undoes zoom on both axes but, unlike Reset View, keeps the current
            // window of rows.
            chart.DoubleClick += (s, e) =>
            {
                var ar = chart.ChartAreas["area"];
                ar.AxisX.ScaleView.ZoomReset(0);
                ar.AxisY.ScaleView.ZoomReset(0);
            };


            chart.AntiAliasing = AntiAliasingStyles.All;
            chart.TextAntiAliasingQuality = TextAntiAliasingQuality.High; // GDI hinting for sharp text
            // Crosshair line (vertical only)
            _vLine = new VerticalLineAnnotation
            {
                AxisX = area.AxisX,
                AxisY = area.AxisY,
                ClipToChartArea = "area",
                IsInfinitive = true,
                LineDashStyle = ChartDashStyle.Dash,
                LineWidth = 1,
                Visible = false,
                LineColor = Color.FromArgb(220, 220, 220)
            };
            chart.Annotations.Add(_vLine);

            // Right-top aligned value tag (shows current X + channel values at crosshair)
            _valueTag = new TextAnnotation
            {
                AxisX = area.AxisX,
                AxisY = area.AxisY,
                ClipToChartArea = "area",
                Alignment = ContentAlignment.TopRight,
                IsSizeAlwaysRelative = true,
                BackColor = Color.FromArgb(180, 32, 32, 32),
                ForeColor = Color.White,
                LineDashStyle = ChartDashStyle.Solid, // square border box
                Font = new Font("Segoe UI", 10),
                Visible = false
            };
            chart.Annotations.Add(_valueTag);


            // ---------- GRID (DataGridView) ----------
            grid = new DataGridView
            {
                Dock = DockStyle.Bottom,
                Height = 230,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                AllowUserToAddRows = false,
                Margin = new Padding(0),
            };
            // A change of selection or of current cell re-centers the chart on that row unless
            // code has set the suppression flag. A double-click re-centers directly.
            grid.SelectionChanged += Grid_SelectionChanged;
            grid.CurrentCellChanged += Grid_CurrentCellChanged;
            grid.CellDoubleClick += (sender, e) => CenterChartOnRow(e.RowIndex);
            Controls.Add(grid);

            // ---------- SERIES PANEL (above grid; below chart) ----------
            seriesPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 90,
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0),
            };

            Controls.Add(seriesPanel);

            var lblY = new Label
            {
                Text = "Y (check to plot):",
                AutoSize = true,
                Left = 8,
                Top = 6,
                Visible = false
            };
            seriesPanel.Controls.Add(lblY);

            _chartMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
            _miSavePhoto = new ToolStripMenuItem("Save photo");
            _miSavePhoto.Click += (s, e) => SaveChartAsJpeg();
            _chartMenu.Items.Add(_miSavePhoto);

            // Opened and Closed toggle _chartMenuOpen, which stops HideCrosshair from clearing the
            // hover tags while the menu is up.
            _chartMenu.Opened += _chartMenu_Opened;
            _chartMenu.Closed += _chartMenu_Closed;

            // Releasing the right button takes the snapshot and then shows the menu.
            chart.MouseUp += Chart_MouseUp;

            clbY = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 22, 8, 4),
                CheckOnClick = true,
                MultiColumn = true,
                ColumnWidth = 180,
                IntegralHeight = false
            };
            clbY.ItemCheck += (s, e) =>
            {
                // Defer so the checkbox state is final before we save/replot
                BeginInvoke((Action)(() =>
                {
                    // The saved list is rebuilt from scratch from every checked item, so the
                    // settings file always holds the full current selection.
                    _lastCheckedY.Clear();

                    for (int i = 0; i < clbY.Items.Count; i++)
                        if (clbY.GetItemChecked(i))
                            _lastCheckedY.Add(clbY.Items[i].ToString());

                    SaveSettings();
                    RefreshChart();
                }));
            };

            seriesPanel.Controls.Add(clbY);
            seriesPanel.Controls.SetChildIndex(lblY, 0);
            // Docking stack: chart (Fill), then bottom panels

            // ---------- BOTTOM SCROLLBAR (just above grid; always visible) ----------
            hScroll = new DarkHScrollBar
            {
                Dock = DockStyle.Bottom,
                Height = 22,
            };

            hScroll.Scroll += (s, e) =>
            {
                try
                {
                    _inScrollToChartSync = true;   // <— mark scroll-driven refresh
                    RefreshChart();
                }
                finally
                {
                    _inScrollToChartSync = false;  // <— clear after draw
                }
            };

            hScroll.Margin = new Padding(0);
            Controls.Add(hScroll);

            // Desired stacking logic
            FixDockingOrder();
            // Runs after FixDockingOrder, so its explicit child indexes decide the final stacking.
            ArrangeDockingAndZOrder(
               top,           // ToolStripPanel
               chart,         // Chart control
               hScroll,       // DarkScrollBar control (Bottom dock)
               seriesPanel,   // Top+Bottom series picker panel
               grid           // DataGridView (Bottom dock)
           );

            // Checkbox: is hover-select row enabled?
            chkHoverSync = new CheckBox
            {
                Text = "Hover selects row",
                AutoSize = true,
                Left = 920,
                Top = 10,
                Checked = _syncHoverToGrid
            };
            // The flag is read on every mouse move. Turning it off stops hover from changing the
            // grid selection.
            chkHoverSync.CheckedChanged += (s, e) => _syncHoverToGrid = chkHoverSync.Checked;
            top.Controls.Add(chkHoverSync);


            // Keep it anchored to the right of the top panel


            var lblCredit = new LinkLabel
            {
                Text = "Created by Melronix.example",

                BackColor = Color.Transparent,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                // Make it a clickable external link
                LinkBehavior = LinkBehavior.HoverUnderline,
                LinkColor = Color.FromArgb(90, 90, 90),          // subtle gray link
                VisitedLinkColor = Color.FromArgb(90, 90, 90),
                ActiveLinkColor = Color.FromArgb(90, 90, 90),
                DisabledLinkColor = Color.FromArgb(90, 90, 90),
            };
            // The link data holds the target opened on click. The label is placed 10 px from the
            // right edge of the top panel and placed again on every resize of that panel.
            lblCredit.Links.Add(0, lblCredit.Text.Length, "https://melronix.example");
            lblCredit.Location = new Point(top.ClientSize.Width - lblCredit.PreferredWidth - 10, 10);

            top.Resize += (s, e) =>
            {
                lblCredit.Location = new Point(top.ClientSize.Width - lblCredit.PreferredWidth - 10, 10);
            };

            top.Controls.Add(lblCredit);

            lblCredit.LinkClicked += (s, e) =>
            {
                try
                {
                    // Shell execution hands the link to the system's default handler. A failure is
                    // shown in a message box instead of being thrown.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = e.Link.LinkData.ToString(),
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unable to open link: " + ex.Message);
                }
            };

            lblCredit.ForeColor = Color.FromArgb(50, 50, 50);

            // base.OnFormClosing raises this event, so this handler runs before the OnFormClosing
            // override saves settings and stops the watcher.
            this.FormClosing += Form1_FormClosing;
        }

        private void _chartMenu_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            _chartMenuOpen = false;
        }

        private void _chartMenu_Opened(object sender, EventArgs e)
        {
            _chartMenuOpen = true;
        }

        /// <summary>
        /// On close, opens the credit link in the default browser at most once per calendar day,
        /// then stores today's date in application settings. A stored date that cannot be read
        /// counts as never opened.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            DateTime last;
            try { last = Settings.Default.LastOpenedDate; }
            catch { last = DateTime.MinValue; }


            if (last.Date != DateTime.Today)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://melronix.example",
                    UseShellExecute = true
                });

                Settings.Default.LastOpenedDate = DateTime.Today;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Sets the same docks as ArrangeDockingAndZOrder and orders the controls with SendToBack
        /// and BringToFront. ArrangeDockingAndZOrder runs afterwards and sets explicit indexes over
        /// this order.
        /// </summary>
        void FixDockingOrder()
        {
            top.Dock = DockStyle.Top;
            grid.Dock = DockStyle.Bottom;          // bottom-most
            seriesPanel.Dock = DockStyle.Bottom;   // above grid

            hScroll.Dock = DockStyle.Bottom;       // above seriesPanel
            chart.Dock = DockStyle.Fill;
            chart.Margin = new Padding(0);

            // Bring the chart (Fill) to the back
            chart.SendToBack();

            // Bring the bottom stack to the front in the order you want
            top.BringToFront();        // top dock
            hScroll.BringToFront();
            seriesPanel.BringToFront();
            grid.BringToFront();
        }



        /// <summary>
        /// Colors every control built by BuildUi, so all of them must already exist. Controls in
        /// the top panel are styled by type, which covers everything added there before this call.
        /// </summary>
        private void ApplyDarkTheme()
        {
            // Palette
            var bg = Color.FromArgb(24, 24, 24);
            var cardBg = Color.FromArgb(30, 30, 30);
            var fg = Color.WhiteSmoke;
            var mute = Color.Gainsboro;
            var gridLine = Color.FromArgb(60, 60, 60);

            // Form + top bar
            BackColor = bg;
            top.BackColor = cardBg;

            // Top labels + controls
            foreach (Control c in top.Controls)
            {
                // LinkLabel derives from Label, so the credit link gets this color too; its link
                // colors were set in BuildUi.
                if (c is Label lb) { lb.ForeColor = mute; lb.BackColor = Color.Transparent; }
                if (c is ComboBox cb) { cb.ForeColor = fg; cb.BackColor = Color.FromArgb(40, 40, 40); }
                if (c is Button b) { b.ForeColor = fg; b.BackColor = Color.FromArgb(45, 45, 45); b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 70); }
                if (c is NumericUpDown nud) { nud.ForeColor = fg; nud.BackColor = Color.FromArgb(40, 40, 40); }
            }

            // Series select panel
            seriesPanel.BackColor = cardBg;
            foreach (Control c in seriesPanel.Controls)
            {
                if (c is Label l2) { l2.ForeColor = mute; l2.BackColor = Color.Transparent; }
            }
            clbY.BackColor = Color.FromArgb(35, 35, 35);
            clbY.ForeColor = fg;
            clbY.BorderStyle = BorderStyle.FixedSingle;

            // Chart (area + axes + titles)
            chart.BackColor = bg;
            var area = chart.ChartAreas["area"];
            area.BackColor = Color.FromArgb(28, 28, 28);
            area.AxisX.LineColor = mute; area.AxisY.LineColor = mute; area.AxisY2.LineColor = mute;
            area.AxisX.LabelStyle.ForeColor = mute; area.AxisY.LabelStyle.ForeColor = mute; area.AxisY2.LabelStyle.ForeColor = mute;
            area.AxisX.MajorGrid.LineColor = gridLine; area.AxisY.MajorGrid.LineColor = gridLine; area.AxisY2.MajorGrid.LineColor = gridLine;
            area.AxisX.MajorTickMark.LineColor = mute; area.AxisY.MajorTickMark.LineColor = mute; area.AxisY2.MajorTickMark.LineColor = mute;
            area.AxisX.TitleForeColor = mute; area.AxisY.TitleForeColor = mute; area.AxisY2.TitleForeColor = mute;

            // Crosshair + value tag
            if (_vLine != null) _vLine.LineColor = Color.FromArgb(200, 200, 200);
            if (_valueTag != null) _valueTag.BackColor = Color.FromArgb(180, 32, 32, 32);

            // DataGridView
            grid.BackgroundColor = bg;
            grid.GridColor = gridLine;
            grid.EnableHeadersVisualStyles = false;
            grid.DefaultCellStyle.BackColor = Color.FromArgb(34, 34, 34);
            grid.DefaultCellStyle.ForeColor = fg;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 70, 100);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;

            // Column headers
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(36, 36, 36);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = mute;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(36, 36, 36);
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = mute;

            grid.RowHeadersDefaultCellStyle.BackColor = Color.FromArgb(36, 36, 36);
            grid.RowHeadersDefaultCellStyle.ForeColor = mute;

            // Checkbox
            if (chkHoverSync != null)
            {
                chkHoverSync.ForeColor = Color.Gainsboro;
                chkHoverSync.BackColor = Color.Transparent;
            }
            // Scrollbar
            hScroll.BackColor = cardBg;
            hScroll.ForeColor = mute;

            // 1) Load persisted watch folder + last checked series
            LoadSettings();

            // 2) If watch folder is valid, (re)start watcher + prime seen files
            if (!string.IsNullOrEmpty(_watchFolder) && Directory.Exists(_watchFolder))
            {
                // The watcher starts before the folder is primed. Files already in the folder are
                // marked seen, so only later arrivals prompt.
                RestartWatcher();
                PrimeSeenFiles();
            }
        }


        /// <summary>
        /// Only file drops show the copy cursor; any other data shows the no-drop cursor.
        /// </summary>
        private void OnDragEnter(object sender, DragEventArgs e)
        {
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
            else
                e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Only the first dropped item is opened, and only if it is an existing file; a dropped
        /// folder fails File.Exists and is ignored.
        /// </summary>
        private void OnDragDrop(object sender, DragEventArgs e)
        {
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0 && File.Exists(files[0]))
                OpenLogFromPath(files[0]);
        }

        /// <summary>
        /// Cancelling the dialog leaves the current file loaded.
        /// </summary>
        private void OpenLogViaDialog()
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "Log files (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt|All files (*.*)|*.*";

                ofd.Title = "Open  Log";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;

                OpenLogFromPath(ofd.FileName);
            }
        }

        // Wheel-to-pan on the chart
        private void EnableWheelScroll()
        {
            // Called after every load, so this flag keeps the focus and wheel handlers from being
            // added again each time.
            if (_wheelScrollEnabled) return;
            _wheelScrollEnabled = true;

            // Make sure "wheel" follows the mouse, not keyboard focus
            chart.MouseEnter += (s, e) => chart.Focus();
            grid.MouseEnter += (s, e) => grid.Focus();

            AttachWheel(chart);
            AttachWheel(grid);
        }

        /// <summary>
        /// Each wheel notch moves the window by the slider's SmallChange, which
        /// UpdateScrollbarLimits sets to a fortieth of the window. Example: a window of 500 gives
        /// SmallChange 12, so one notch up subtracts 12 from the start row and one notch down adds
        /// 12. Deltas smaller than one notch divide to 0 and move nothing.
        /// </summary>
        private void AttachWheel(Control c)
        {
            c.MouseWheel += (s, e) =>
            {
                // Number of rows to move for one wheel notch
                int notches = e.Delta / SystemInformation.MouseWheelScrollDelta;   // +/- 1 per notch
                int step = -notches * Math.Max(1, hScroll.SmallChange);          // wheel up = scroll left

                // Guard if _table isn’t loaded yet
                int total = _table?.Rows.Count ?? 0;
                int window = _windowRows;
                int maxStart = Math.Max(0, total - window);

                // Clamp the new value into [0, maxStart] and also within the scrollbar's own Min/Max
                int newVal = Math.Max(hScroll.Minimum, Math.Min(hScroll.Value + step, Math.Max(0, maxStart)));

                // The chart is redrawn only when the clamped start actually changed, so a notch at
                // either end of the file does nothing.
                if (newVal != hScroll.Value)
                {
                    hScroll.Value = newVal;
                    RefreshChart();
                }
            };
        }

        /// <summary>
        /// Loads a file in a fixed order: clear old state, parse into _table, bind the grid, find
        /// and convert the time column, fill the selectors, size the slider, plot. The time column
        /// must be known before PopulateColumnSelectors, which preselects it as X. With
        /// throwOnError the exception goes to the caller, which is the watcher's retry loop;
        /// otherwise it is shown in message boxes. _currentFilePath changes only after a successful
        /// load.
        /// </summary>
        private void OpenLogFromPath(string path, bool throwOnError = false)
        {
            try
            {
                ResetForNewFile();

                LoadToDataTable(path, out _table);
                grid.DataSource = _table;
                DetectTimeColumn();
                ComputeTimeSeconds();

                PopulateColumnSelectors();

                // The slider goes back to the first row before its limits are recomputed, so a new
                // file always opens at its start.
                hScroll.Value = 0;
                UpdateScrollbarLimits();
                RefreshChart();

                //update form's caption to have the file name and preferences
                UpdateFormTitleWithFileInfo(path);

                EnableWheelScroll();

                _currentFilePath = path;
            }
            catch (Exception ex)
            {
                if (throwOnError) throw;
                MessageBox.Show(ex.ToString());
                MessageBox.Show(this, "Failed to load log:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Derives the slider range and step sizes from the row count and window. Example: 2000
        /// rows and a window of 500 give maxStart 1500, LargeChange 125, SmallChange 12 and Maximum
        /// 1625, so the highest reachable value is 1625 − 125 + 1 = 1501. A file no longer than the
        /// window hides the bar.
        /// </summary>
        private void UpdateScrollbarLimits()
        {
            // With no table or no rows, the range collapses to zero and the bar is hidden.
            if (_table == null || _table.Rows.Count == 0)
            {
                hScroll.Minimum = 0;
                hScroll.Maximum = 0;
                hScroll.LargeChange = 1;
                hScroll.Value = 0;
                hScroll.Visible = false;
                return;
            }

            // Last valid start index for the window
            int maxStart = Math.Max(0, _table.Rows.Count - _windowRows);

            // IMPORTANT:
            // WinForms clamps hScroll.Value to [Minimum, Maximum - LargeChange + 1].
            // So the maximum slider range must account for LargeChange.
            hScroll.Minimum = 0;
            hScroll.LargeChange = Math.Max(1, _windowRows / 4);          // “chunky” drag step

            // Small wheel step
            hScroll.SmallChange = Math.Max(1, _windowRows / 40);

            // Allow the scrollbar to represent the full file:
            //   effective max = maxStart + LargeChange
            // so WinForms’ upper bound (Maximum - LargeChange + 1) == maxStart + 1
            hScroll.Maximum = maxStart + hScroll.LargeChange;

            // If current value is beyond new max, clamp it
            if (hScroll.Value > maxStart) hScroll.Value = maxStart;

            // Keep the bar visible only if scrolling is possible
            hScroll.Visible = (maxStart > 0);
        }

        /// <summary>
        /// Ignored while PopulateColumnSelectors fills the lists; that method plots once at the
        /// end.
        /// </summary>
        private void CboX_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suspendRefresh) return;
            RefreshChart();
        }

        /// <summary>
        /// Fills X with every column and Y with the numeric columns other than the chosen X. It
        /// then restores the previous Y choice by name, or falls back to the favorites. Redraw and
        /// replot are held off until every list is set, and the chart is then drawn once. _table
        /// and _timeColumnName must already be set.
        /// </summary>
        private void PopulateColumnSelectors()
        {
            _suspendRefresh = true;
            cboX.BeginUpdate();
            clbY.BeginUpdate();
            try
            {
                // Clear old items
                cboX.Items.Clear();
                clbY.Items.Clear();
                _numericColumns.Clear();

                // 1) Compute numeric columns using the new table
                foreach (DataColumn col in _table.Columns)
                {
                    if (IsColumnNumeric(col))
                        _numericColumns.Add(col.ColumnName);
                }

                // 2) Fill X with ALL columns
                foreach (DataColumn col in _table.Columns)
                    cboX.Items.Add(col.ColumnName);

                // Prefer a detected time column; else first column; else none
                int xIndex = -1;
                if (!string.IsNullOrEmpty(_timeColumnName))
                {
                    for (int i = 0; i < cboX.Items.Count; i++)
                    {
                        if (string.Equals(cboX.Items[i].ToString(), _timeColumnName, StringComparison.OrdinalIgnoreCase))
                        { xIndex = i; break; }
                    }
                }
                if (xIndex < 0 && cboX.Items.Count > 0) xIndex = 0;
                // Setting the index raises SelectedIndexChanged, which returns at once because
                // _suspendRefresh is true.
                cboX.SelectedIndex = xIndex;

                // 3) Fill Y with numeric (excluding the current X)
                var currentX = (xIndex >= 0) ? cboX.Items[xIndex].ToString() : "";
                // Non-numeric columns can still be X but never Y, since only _numericColumns feed
                // the check list.
                foreach (var c in _numericColumns)
                    if (!string.Equals(c, currentX, StringComparison.OrdinalIgnoreCase))
                        clbY.Items.Add(c, isChecked: false);

                // 4) Restore last-checked Y (else defaults)
                int restored = 0;

                if (_lastCheckedY.Count > 0)
                {
                    for (int i = 0; i < clbY.Items.Count; i++)
                    {
                        var name = clbY.Items[i].ToString();
                        // Saved names match ignoring case. Saved names that are missing from this
                        // file are skipped.
                        if (_lastCheckedY.Any(saved => string.Equals(saved, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Each check raises ItemCheck, whose deferred handler later rebuilds
                            // _lastCheckedY from the list, saves settings and replots, after this
                            // method has finished.
                            clbY.SetItemChecked(i, true);
                            restored++;
                        }
                    }
                }

                // Falls back whenever none of the saved names exist in this file, not only when
                // nothing was saved.
                if (restored == 0)
                {
                    // Nothing saved/restored: fall back to your default favorites
                    AutoCheckCommonSeries(_defaultYFavorites);
                }
            }
            finally
            {
                clbY.EndUpdate();
                cboX.EndUpdate();
                _suspendRefresh = false;
            }

            // Now plot once with everything in place
            RefreshChart();
        }


        /// <summary>
        /// Checks every Y item whose name contains any favorite, ignoring case, so one favorite may
        /// check several columns; "Throttle" checks both "Throttle" and "Throttle Plate".
        /// </summary>
        private void AutoCheckCommonSeries(IEnumerable<string> favorites)
        {
            // case-insensitive substring match on column name
            foreach (var name in favorites)
            {
                for (int i = 0; i < clbY.Items.Count; i++)
                {
                    var col = clbY.Items[i].ToString();
                    if (col.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        clbY.SetItemChecked(i, true);
                }
            }
        }

        /// <summary>
        /// Samples only the first ten rows. A column is numeric when at least one of those cells is
        /// non-blank and every non-blank one parses. A column blank in all ten rows is not numeric
        /// even if later rows hold numbers, and one text cell among them excludes it.
        /// </summary>
        private bool IsColumnNumeric(DataColumn col)
        {
            // check a few non-null rows quickly
            int checkRows = Math.Min(10, _table.Rows.Count);
            int seenNonEmpty = 0;
            for (int i = 0; i < checkRows; i++)
            {
                var v = _table.Rows[i][col];
                if (v == null || v == DBNull.Value) continue;
                var s = v.ToString();
                if (string.IsNullOrWhiteSpace(s)) continue;

                seenNonEmpty++;
                double parsed;
                if (!TryParseLooseDouble(s, out parsed))
                    return false;
            }
            return seenNonEmpty > 0;
        }

        /// <summary>
        /// Matches trimmed names such as "Time", "Time (s)" or "time ms", but not "Timestamp",
        /// where a letter follows "time". When nothing matches, the first column is used whatever
        /// it holds.
        /// </summary>
        private void DetectTimeColumn()
        {
            _timeColumnName = null;

            // Prefer Time / Time(s) / Time_s
            var regTime = new Regex(@"^time\b", RegexOptions.IgnoreCase);
            foreach (DataColumn c in _table.Columns)
            {
                var name = c.ColumnName.Trim();
                if (regTime.IsMatch(name)) { _timeColumnName = c.ColumnName; break; }
            }

            // fallback: first column
            if (_timeColumnName == null && _table.Columns.Count > 0)
                _timeColumnName = _table.Columns[0].ColumnName;
        }

        /// <summary>
        /// Converts the time column to seconds for every row. Example: a column named "Time (ms)"
        /// holding 1500 gives 1.5, while a column named "Time" holding 1.5 stays 1.5. Any name
        /// containing "ms" in any case triggers the division, including a first column chosen only
        /// as the fallback.
        /// </summary>
        private void ComputeTimeSeconds()
        {
            if (_table == null) { _timeSeconds = null; return; }

            _timeSeconds = new double[_table.Rows.Count];
            if (_table.Rows.Count == 0) return;

            // If user selected something else as X later, RefreshChart() uses actual column values,
            // but we still compute time seconds here to support the default view.
            bool looksMs = _timeColumnName != null &&
                           _timeColumnName.IndexOf("ms", StringComparison.OrdinalIgnoreCase) >= 0;

            for (int i = 0; i < _table.Rows.Count; i++)
            {
                // DBNull turns into an empty string through ToString, and an empty string gives
                // NaN.
                var s = (_table.Rows[i][_timeColumnName] ?? "").ToString();
                double v;
                if (!TryParseLooseDouble(s, out v))
                    v = double.NaN;

                if (looksMs && !double.IsNaN(v)) v = v / 1000.0;
                _timeSeconds[i] = v;
            }
        }

        // Pick a stable, file-specific color for each Y series (prevents “instant visible” swaps)
        private Color GetOrAssignSeriesColor(string seriesName)
        {
            // Colors are handed out in the order of first request: the index is the count of names
            // already colored, modulo the 10 palette entries. The first series gets DeepSkyBlue,
            // and the eleventh wraps back to it.
            if (_seriesColors.TryGetValue(seriesName, out var c))
                return c;
            int idx = _seriesColors.Count % _darkPalette.Length;
            c = _darkPalette[idx];
            _seriesColors[seriesName] = c;
            return c;
        }

        /// <summary>
        /// Maps an axis X value to the table row whose plotted X is closest. With no plotted data
        /// it returns the middle of the last range. When X never decreases, it clamps at the ends
        /// and binary-searches; otherwise it scans every point. Example: plotted X [0.0, 0.1, 0.2]
        /// for rows [40, 41, 42] and axisX 0.14 end the search with hi 1 and lo 2; the distances
        /// are 0.04 and 0.06, so the result is row 41.
        /// </summary>
        private int NearestPlottedRowIndex(double axisX)
        {
            if (_lastPlottedX == null || _lastPlottedX.Length == 0 || _lastPlottedRows == null)
                return (_lastStart + _lastEnd) / 2;

            int n = _lastPlottedX.Length;

            // A chosen X column need not rise (RPM, for one): then the nearest X is found by a full scan.
            for (int i = 1; i < n; i++)
                if (_lastPlottedX[i] < _lastPlottedX[i - 1])
                    return _lastPlottedRows[Enumerable.Range(0, n).OrderBy(j => Math.Abs(_lastPlottedX[j] - axisX)).First()];

            // Fast edge cases
            if (axisX <= _lastPlottedX[0]) return _lastPlottedRows[0];
            if (axisX >= _lastPlottedX[n - 1]) return _lastPlottedRows[n - 1];

            // Binary search
            int lo = 0, hi = n - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                double v = _lastPlottedX[mid];
                if (v < axisX) lo = mid + 1;
                else if (v > axisX) hi = mid - 1;
                else return _lastPlottedRows[mid];
            }

            // At this point, hi < lo and lo is insertion point.
            int iRight = Math.Min(lo, n - 1);
            int iLeft = Math.Max(hi, 0);

            var dLeft = Math.Abs(_lastPlottedX[iLeft] - axisX);
            var dRight = Math.Abs(_lastPlottedX[iRight] - axisX);
            // On a tie, the left point (smaller X) wins.
            var best = (dLeft <= dRight) ? iLeft : iRight;

            return _lastPlottedRows[best];
        }

        // Color for a series name (falls back to existing chart color or white)
        private Color GetSeriesColor(string seriesName)
        {
            // Gives the hover value colors: the assigned color first, then the series' own color,
            // then WhiteSmoke when a name has neither.
            Color c;
            if (_seriesColors.TryGetValue(seriesName, out c) && c != Color.Empty)
                return c;

            if (chart.Series.IndexOf(seriesName) >= 0 && chart.Series[seriesName].Color != Color.Empty)
                return chart.Series[seriesName].Color;

            return Color.WhiteSmoke;
        }


        /// <summary>
        /// Rebuilds every series from scratch for the current window. It clamps window and start to
        /// the row count, and collects X per row: seconds for the time column, parsed values for
        /// any other. It drops rows whose X is NaN or infinite, then plots the RPM column on Y and
        /// the other checked columns on Y2. It stores the X values and row mapping used by hover
        /// and grid sync. Last, it moves the grid selection to the last plotted row, unless the
        /// grid or the slider started the refresh.
        /// </summary>
        private void RefreshChart()
        {
            // 1) Always start from a clean slate
            chart.Series.Clear();
            EnsureAnnotations();
            HideCrosshair();

            // 2) Nothing loaded? leave chart empty
            if (_table == null || _table.Rows.Count == 0)
                return;

            // 3) Ensure X axis has a valid selection; otherwise leave chart empty
            if (cboX.SelectedItem == null)
            {
                if (cboX.Items.Count == 0) return; // nothing to map
                cboX.SelectedIndex = 0;            // pick first column
            }
            string xCol = cboX.SelectedItem.ToString();

            // 4) Y columns
            var yCols = new List<string>();
            foreach (var item in clbY.CheckedItems)
                yCols.Add(item.ToString());

            // 5) Build the visible row range from window + scrollbar

            chart.Series.Clear();

            int total = _table.Rows.Count;

            // Example: 1000 rows, window 500 and slider 700 give maxWindowStart 500, start 500 and
            // end 999, so a slider past the last full window shows the final 500 rows. A file of
            // 120 rows shrinks the window to 120 and starts at 0.
            int window = _windowRows;
            if (window < 1) window = 1;
            if (window > total) window = total;

            int scrolledStartRaw;
            // If reading the slider throws, the window starts at the first row.
            try { scrolledStartRaw = hScroll.Value; }
            catch { scrolledStartRaw = 0; }
            if (scrolledStartRaw < 0) scrolledStartRaw = 0;
            if (scrolledStartRaw > total - 1) scrolledStartRaw = total - 1;

            int maxWindowStart = Math.Max(0, total - window);
            int windowStart = Math.Min(scrolledStartRaw, maxWindowStart);
            int windowEnd = windowStart + window - 1;

            if (windowEnd < windowStart || windowStart < 0 || windowEnd >= total)
                return;

            // 6) Compute X values for the visible slice (time seconds OR actual X column)
            var xs = new List<double>();
            var slicedRows = new List<int>();

            // Time is used only when the chosen X is the detected time column; any other column is
            // parsed row by row.
            bool plotTime = string.Equals(xCol, _timeColumnName, StringComparison.OrdinalIgnoreCase);

            for (int sr = windowStart; sr <= windowEnd; sr++)
            {
                double x;
                // _timeSeconds is indexed by table row, so its length is checked against sr before
                // the value is read.
                if (plotTime && _timeSeconds != null && _timeSeconds.Length > sr)
                {
                    x = _timeSeconds[sr];
                }
                else
                {
                    var s = (_table.Rows[sr][xCol] ?? "").ToString();
                    if (!TryParseLooseDouble(s, out x))
                        x = double.NaN;
                }

                // Rows with an unusable X are left out of both lists, so each plotted index still
                // points at its own table row when there are gaps.
                if (!double.IsNaN(x) && !double.IsInfinity(x))
                {
                    xs.Add(x);
                    slicedRows.Add(sr);
                }
            }
            // ⬇️ Empty-view guard (prevents stale axes after load)
            if (xs.Count == 0)
            {
                chart.Series.Clear();
                // Also reset remembered bounds so nothing keeps the old map/units
                _lastPlottedX = null;
                _lastPlottedRows = null;
                return;
            }
            // Store X used to plot (for crosshair)
            _lastPlottedX = xs.ToArray();
            _lastPlottedRows = slicedRows.ToArray();
            //--
            var area = chart.ChartAreas[0];
            // The axis title switches between "Time (s)" and the raw X column name.
            area.AxisX.Title = plotTime ? "Time (s)" : xCol;

            // 7) Split Y into RPM (left) vs others (right)
            var rpmCol = FindRpmColumn();
            var otherCols = new List<string>();
            foreach (var c in yCols)
                if (!string.Equals(c, rpmCol, StringComparison.OrdinalIgnoreCase))
                    otherCols.Add(c);

            // 8) Plot RPM on Primary/Y1
            if (!string.IsNullOrEmpty(rpmCol) && yCols.Contains(rpmCol))
            {
                var sRpm = new Series(rpmCol)
                {
                    ChartType = SeriesChartType.FastLine,
                    BorderWidth = 1,
                    YAxisType = AxisType.Primary,
                    Color = GetOrAssignSeriesColor(rpmCol)
                };
                // Y cells that fail to parse are still added, as NaN points at their X.
                for (int i = 0; i < _lastPlottedX.Length; i++)
                {
                    int r = _lastPlottedRows[i];
                    double yv;
                    if (!TryParseLooseDouble((_table.Rows[r][rpmCol] ?? "").ToString(), out yv))
                        yv = double.NaN;
                    sRpm.Points.AddXY(_lastPlottedX[i], yv);
                }

                chart.Series.Add(sRpm);
                area.AxisY.Title = "RPM";
            }

            // 9) Plot all other Y on Y2

            double yMin2 = double.PositiveInfinity;
            double yMax2 = double.NegativeInfinity;

            // Y2 bounds are gathered across all other series together, skipping NaN and infinity,
            // so these series share one scale.
            foreach (var col in otherCols)
            {
                var s = new Series(col)
                {
                    ChartType = SeriesChartType.FastLine,
                    BorderWidth = 1,
                    YAxisType = AxisType.Secondary,
                    Color = GetOrAssignSeriesColor(col)
                };

                for (int i = 0; i < _lastPlottedX.Length; i++)
                {
                    int r = _lastPlottedRows[i];
                    double yv;
                    if (!TryParseLooseDouble((_table.Rows[r][col] ?? "").ToString(), out yv))
                        yv = double.NaN;
                    if (!double.IsNaN(yv) && !double.IsInfinity(yv))
                    {
                        if (yv < yMin2) yMin2 = yv;
                        if (yv > yMax2) yMax2 = yv;
                    }
                    s.Points.AddXY(_lastPlottedX[i], yv);   // X can be time in seconds
                }
                chart.Series.Add(s);
            }

            // Secondary (Y2) axis auto-fit with 10% headroom
            var axisY2 = chart.ChartAreas[0].AxisY2;
            if (otherCols.Count > 0)
            {
                // Bounds still infinite mean no Y2 series held a single finite value.
                if (double.IsInfinity(yMin2) || double.IsInfinity(yMax2))
                {
                    // No numeric values — give a small neutral band so the axis still renders
                    axisY2.Minimum = -1.0;
                    axisY2.Maximum = 1.0;
                }
                else if (yMax2 == yMin2)
                {
                    // Flat series — give a tiny band scaled by magnitude
                    double center = yMax2;
                    // Example: every value 50 gives a pad of 5 and a range of 45 to 55; every
                    // value 3 gives the minimum pad of 1 and a range of 2 to 4.
                    double pad2 = Math.Max(1.0, Math.Abs(center) * 0.10);
                    axisY2.Minimum = center - pad2;
                    axisY2.Maximum = center + pad2;
                }
                else
                {
                    // Normal case — add 10% of the span on both sides
                    double span = (yMax2 - yMin2) * 0.10; // 10% headroom
                    // Example: values from 0 to 200 give a span of 20 and a range of −20 to 220.
                    axisY2.Minimum = yMin2 - span;
                    axisY2.Maximum = yMax2 + span;
                }

                axisY2.Title = "Other";
            }

            else
            {
                // No Y2 series → let the axis auto-scale
                axisY2.Minimum = double.NaN;
                axisY2.Maximum = double.NaN;
            }
            // ⬇️ Important: re-fit AFTER adding new series to the view
            chart.ChartAreas[0].RecalculateAxesScale();

            // 10) Track visible range and X column (for crosshair + mapping)
            _lastStart = _lastPlottedRows[0];
            // Taken from the plotted rows rather than the raw window, so a window whose edge rows
            // have no X starts and ends at its first and last usable rows.
            _lastEnd = _lastPlottedRows[_lastPlottedRows.Length - 1];
            _lastXIsTime = plotTime;
            _lastXCol = xCol;
            _lastXFirst = _lastPlottedX[0];
            _lastXLast = _lastPlottedX[_lastPlottedX.Length - 1];

            var axX = chart.ChartAreas[0].AxisX;

            // If there are no series plotted but we do have a real X‑range, push that range back into the AxisX so the X labels update after open:
            if (chart.Series.Count == 0 && _lastPlottedX != null && _lastPlottedX.Length > 1)
            {
                // With nothing checked there are no series to auto-scale from, so the window's X
                // range is set by hand. This needs at least two points; with one point the else
                // branch clears the limits instead.
                axX.Minimum = _lastXFirst;
                axX.Maximum = _lastXLast;
            }
            else
            {
                // When we DO have series, let AutoScale rule (clears any zoom/pan from a prior file)
                axX.Minimum = double.NaN;
                axX.Maximum = double.NaN;
            }

            // In all other cases the grid follows the chart by selecting the window's last plotted
            // row. The grid handlers are suppressed meanwhile, so that selection does not
            // re-center the chart.
            if (!_inGridToChartSync&&!_inScrollToChartSync)
            {
                try
                {
                    _suppressGridSelectionHandlers = true;
                    SelectGridRowEnsureVisible(_lastEnd);
                }
                finally
                {
                    _suppressGridSelectionHandlers = false;
                }
            }

        }


        /// <summary>
        /// An exact "RPM" in any case beats names that only contain it. Otherwise the first numeric
        /// column containing "RPM" in column order wins, for example "Engine RPM". Returns null
        /// when there is none.
        /// </summary>
        private string FindRpmColumn()
        {
            // exact match first
            foreach (var c in _numericColumns)
                if (string.Equals(c, "RPM", StringComparison.OrdinalIgnoreCase))
                    return c;
            // then any name containing "RPM"
            foreach (var c in _numericColumns)
                if (c.IndexOf("RPM", StringComparison.OrdinalIgnoreCase) >= 0)
                    return c;
            return null;
        }

        /// <summary>
        /// Turns the mouse X into an axis value, finds the nearest plotted row and draws the dashed
        /// line at the cursor. It rebuilds the hover tags: one for time or X at the top of the
        /// visible Y range, then one per checked series stacked below it in that series' color. The
        /// tag column sits about 8 px right of the cursor but stays inside the visible X range.
        /// When hover sync is on, the same row is selected in the grid.
        /// </summary>
        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
            EnsureAnnotations();

            if (_table == null || _table.Rows.Count == 0 || _lastEnd < _lastStart)
            {
                HideCrosshair();
                return;
            }

            var area = chart.ChartAreas[0];

            // Mouse as X value
            double axisX;
            try
            {
                // If the conversion throws, the fallback maps the cursor's fraction of the chart
                // width onto the last plotted X range. Example: chart 1000 px wide, cursor at 250
                // px and X from 10 to 20 give 12.5.
                axisX = area.AxisX.PixelPositionToValue(e.X);
            }
            catch
            {
                // Fallback if AxisX can’t give pixel→value (no series yet, or zoom/scrollbar quirk)
                if (_lastPlottedX != null && _lastPlottedX.Length > 0)
                {
                    var clientW = Math.Max(1, chart.ClientSize.Width);
                    var x01 = Math.Max(0, Math.Min(1, e.X / (double)clientW));
                    axisX = _lastXFirst + x01 * (_lastXLast - _lastXFirst);
                }
                else
                {
                    HideCrosshair();
                    return;
                }
            }

            // Nearest actual row to that X (time or chosen X column); slider no longer drives this
            int curRow = NearestPlottedRowIndex(axisX);
            if (curRow < _lastStart) curRow = _lastStart;
            if (curRow > _lastEnd) curRow = _lastEnd;

            // The line sits at the exact cursor X; it does not snap to the row whose values are
            // shown.
            _vLine.X = axisX;
            _vLine.Visible = true;

            // Left label
            var timeLabel = BuildTimeLabel(curRow);

            // Right stack (all same size as Time)
            var rpmCol = FindRpmColumn();
            var yNames = new List<string>();
            foreach (var it in clbY.CheckedItems) yNames.Add(it.ToString());

            // The RPM value goes first in the stack, then the other checked columns in list order.
            var stack = new List<(string text, Color color)>();

            if (!string.IsNullOrEmpty(rpmCol) && yNames.Contains(rpmCol))
                stack.Add((FormatNameValue(rpmCol, GetDouble(curRow, rpmCol)), GetSeriesColor(rpmCol)));

            foreach (var name in yNames)
            {
                if (!string.Equals(name, rpmCol, StringComparison.OrdinalIgnoreCase))
                    stack.Add((FormatNameValue(name, GetDouble(curRow, name)), GetSeriesColor(name)));
            }

            // --- Dynamic anchor inside the visible X-range
            double maxX = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMaximum : area.AxisX.Maximum;
            double minX = area.AxisX.ScaleView.IsZoomed ? area.AxisX.ScaleView.ViewMinimum : area.AxisX.Minimum;

            double rightPx;
            try { rightPx = area.AxisX.ValueToPixelPosition(maxX); } catch { rightPx = chart.ClientSize.Width; }
            double leftPx;
            try { leftPx = area.AxisX.ValueToPixelPosition(minX); } catch { leftPx = 0; }

            double desiredAnchorPx = e.X + 8; // ~8px to the right of the cursor
            const double maxBoxWidthPx = 150;  // estimate: enough for "Time = 9999.999"
            const double rightMarginPx = 30;   // leave a small gap from the right edge
            // Example: plot from 60 to 960 px gives limits of 210 and 930. A cursor at 955 px
            // wants 963 and is pulled back to 930; a cursor at 70 px wants 78 and is raised to
            // 210.
            double leftLimit = leftPx + maxBoxWidthPx;
            double rightLimit = rightPx - rightMarginPx;

            double anchorPx = desiredAnchorPx;
            // When the chart is narrower than the two margins the limits cross, and their midpoint
            // is used.
            if (rightLimit < leftLimit)
            {
                // Very narrow chart — just center it
                anchorPx = (leftLimit + rightLimit) / 2.0;
            }
            else
            {
                if (anchorPx < leftLimit) anchorPx = leftLimit;
                if (anchorPx > rightLimit) anchorPx = rightLimit;
            }

            // Convert anchor back to a value (pixel -> value).
            double anchorX;           // inside MouseMove
            try
            {
                anchorX = area.AxisX.PixelPositionToValue(anchorPx);
            }
            catch
            {
                // Convert clamped client pixel -> [0..1] -> actual X using stored X range
                var x01 = Math.Max(0, Math.Min(1, (anchorPx - leftPx) / Math.Max(1, (rightPx - leftPx))));
                anchorX = _lastXFirst + x01 * (_lastXLast - _lastXFirst);
            }

            // Pick Y at the top of the visible Y range
            double maxY = area.AxisY.ScaleView.IsZoomed ? area.AxisY.ScaleView.ViewMaximum : area.AxisY.Maximum;
            // An unset or invalid maximum falls back to 1, so the tags still get a Y anchor.
            if (double.IsNaN(maxY) || double.IsInfinity(maxY)) maxY = 1; // fallback safety
            double anchorY = maxY;
            // Left column (Time) – put it first
            // Estimate a pixel→value conversion from the axis for 300px
            double widthInValue;
            // Every tag is as wide, in axis units, as 300 px measured from the anchor. The
            // fallback uses a fifth of the plotted X range, never below 0.0001.
            try
            {
                double xAt0 = area.AxisX.PixelPositionToValue(anchorPx);
                double xAt300 = area.AxisX.PixelPositionToValue(anchorPx + 300);
                widthInValue = xAt300 - xAt0;
            }
            catch
            {
                widthInValue = Math.Max((_lastXLast - _lastXFirst) * 0.2, 0.0001); // fallback
            }

            // Only clear when the whole set changes
            ClearHoverValueAnnotations();

            // ------------------------------------------------------------------
            // Column A: Time (setting its X and Y at the same time)
            // ------------------------------------------------------------------

            // Convert the top anchor Y (maxY) into pixels
            double topYPx = area.AxisY.ValueToPixelPosition(maxY);

            // Measure text height in pixels for this tag’s font
            int textHeightPx;
            // Row height in pixels comes from the tag font's height on the chart's graphics, so
            // the stacked rows follow the font size.
            using (var g = chart.CreateGraphics())
            {
                var font = _valueTag.Font ?? new Font("Consolas", 11, FontStyle.Bold);
                textHeightPx = (int)Math.Ceiling(font.GetHeight(g));
            }

            // padding + measured height for the row sizing in value space
            int rowPadPx = 6;
            // Each following row advances at least 30 px, even when the font is shorter.
            int rowSizePx = Math.Max(30, textHeightPx); // keep a minimum of 30
            // --- Time annotation vertical size = measured pixel height
            double yAt0, yAtH, heightInValue;
            // Tag height in Y units is the value difference across one text line, measured from
            // the top of the view.
            try
            {
                yAt0 = area.AxisY.PixelPositionToValue(topYPx);
                yAtH = area.AxisY.PixelPositionToValue(topYPx + textHeightPx);
                heightInValue = yAtH - yAt0;    // convert pixels → value delta
            }
            catch
            {
                // fallback: 2% of Y span
                heightInValue = (area.AxisY.Maximum - area.AxisY.Minimum) * 0.02;
            }
            // Time tag — use AnchorX/AnchorY (data-space) and Width/Height (value deltas)
            _valueTag.IsSizeAlwaysRelative = false;
            // The tag switches here from relative to axis-based sizing and top-left alignment,
            // replacing the settings it was created with.
            _valueTag.AxisX = area.AxisX;
            _valueTag.AxisY = area.AxisY;
            _valueTag.ClipToChartArea = "area";
            _valueTag.Alignment = ContentAlignment.TopLeft;
            _valueTag.AnchorX = anchorX;                 // position in X value space
            _valueTag.AnchorY = anchorY;                 // anchored at top (maxY)
            _valueTag.Width = widthInValue;        // force width in value space
            _valueTag.Height = heightInValue;       // force height in value space
            _valueTag.Text = timeLabel;
            _valueTag.ForeColor = Color.WhiteSmoke;
            _valueTag.Visible = true;

            // ------------------------------------------------------------------
            // Column B: all other checked series stacked alongside (aligned Y)
            // ------------------------------------------------------------------
            for (int i = 0; i < stack.Count; i++)
            {
                // baseline (top) + padding + previously drawn rows
                double pixelY = topYPx + rowPadPx + textHeightPx + i * rowSizePx;

                // Example: top at 40 px, text 19 px and row size 30 put row 0 at 40 + 6 + 19 = 65
                // px, row 1 at 95 px and row 2 at 125 px.
                double anchorY_i;
                try { anchorY_i = area.AxisY.PixelPositionToValue(pixelY); }
                catch { anchorY_i = anchorY - (i + 1) * heightInValue; } // fallback

                var ann = new TextAnnotation
                {
                    AxisX = area.AxisX,
                    AxisY = area.AxisY,
                    ClipToChartArea = "area",
                    IsSizeAlwaysRelative = false,
                    Alignment = ContentAlignment.TopLeft,
                    BackColor = Color.FromArgb(180, 32, 32, 32),
                    ForeColor = stack[i].color,
                    Font = _valueTag.Font,
                    Text = stack[i].text,
                    Visible = true,
                    AnchorX = anchorX,     // dynamic X
                    AnchorY = anchorY_i,   // ensure equal Y size/alignment
                    Width = widthInValue,  // identical size style as Time
                    Height = heightInValue
                };

                chart.Annotations.Add(ann);
                // Tracked so the next move or HideCrosshair removes it. These tags are created
                // fresh each move, while the main value tag is reused.
                _hoverValueAnns.Add(ann);
            }

             // Optional sync to grid (no need to redraw chart)
        if(_syncHoverToGrid)
            {
                // The table row index is used directly as the grid row index.
                if (curRow >= 0 && curRow < grid.Rows.Count)
                {
                    // The selection changes only when the row is not yet selected or the current
                    // cell is on another row, so moves that stay on the same row do nothing.
                    if (!grid.Rows[curRow].Selected || (grid.CurrentCell != null && grid.CurrentCell.RowIndex != curRow))
                    {
                        try
                        {
                            // Suppressed so that moving the grid selection does not re-center the
                            // chart window under the cursor.
                            _suppressGridSelectionHandlers = true;
                            grid.ClearSelection();
                            grid.Rows[curRow].Selected = true;

                            if (grid.ColumnCount > 0)
                                grid.CurrentCell = grid[0, curRow];

                            // Only scroll if the row is NOT fully visible
                            int first = -1;
                            int visibleRows = 0;
                            try
                            {
                                first = grid.FirstDisplayedScrollingRowIndex;
                                visibleRows = grid.DisplayedRowCount(false);
                            }
                            catch { /* ignore */ }

                            bool inView = (first >= 0) && (curRow >= first) && (curRow < first + visibleRows);

                            if (!inView)
                            {
                                // Bring it roughly into the middle
                                try { grid.FirstDisplayedScrollingRowIndex = Math.Max(0, curRow - Math.Max(1, visibleRows / 2)); } catch { }
                            }
                        }
                        finally
                        {
                            _suppressGridSelectionHandlers = false;
                        }

                    }
                }
            }
            }

        /// <summary>
        /// Leaves everything visible while the right-click menu is open, so the shown values stay
        /// in place. Otherwise it hides the line and tag and removes the per-series tags.
        /// </summary>
        private void HideCrosshair()
        {
            if (_chartMenuOpen) return; 
            if(_vLine!=null)
            _vLine.Visible = false;
            if(_valueTag!=null)
            _valueTag.Visible = false;
            ClearHoverValueAnnotations();
        }

        /// <summary>
        /// Example: in time mode, 12.3456 s gives "Time = 12.346". With X column "RPM" holding 3200
        /// it gives "RPM = 3200". A time row out of range shows 0.
        /// </summary>
        private string BuildTimeLabel(int row)
        {
            // Show time (seconds) when X is time; otherwise the X column value
            if (_lastXIsTime)
            {
                double t = (_timeSeconds != null && row >= 0 && row < _timeSeconds.Length)
                           ? _timeSeconds[row]
                           : 0.0;
                return "Time = " + t.ToString("0.###");
            }

            double xv = GetDouble(row, _lastXCol);
            return _lastXCol + " = " + FormatValue(_lastXCol, xv);
        }

        private string FormatNameValue(string name, double v)
        {
            return name + ": " + FormatValue(name, v);
        }

        /// <summary>
        /// NaN or infinity shows a dash. Names containing "RPM", and any value of magnitude 100 or
        /// more, print without decimals; smaller values keep up to three. Examples: 2.5 gives
        /// "2.5", 0.12345 gives "0.123", 153.7 gives "154". The decimal separator follows the
        /// current culture.
        /// </summary>
        private string FormatValue(string col, double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "—";

            if (col.IndexOf("RPM", StringComparison.OrdinalIgnoreCase) >= 0)
                return v.ToString("0"); // whole numbers for RPM

            // Generic rule: large magnitudes as integer; otherwise up to 3 decimals
            if (Math.Abs(v) >= 100) return v.ToString("0");
            return v.ToString("0.###");
        }

        /// <summary>
        /// Clears all per-file state before a new load: grid binding, selector items, series and
        /// hover tags, axis titles, limits and zoom, slider range, the table and its derived
        /// arrays, and series colors. _suspendRefresh keeps selector changes from replotting during
        /// the reset.
        /// </summary>
        private void ResetForNewFile()
        {
            _suspendRefresh = true;

            try
            {
                // 1) Grid → clear binding first
                if (grid != null)
                {
                    // Rows of a data-bound DataGridView cannot be cleared, so the binding is
                    // removed first.
                    grid.DataSource = null;
                    grid.Rows.Clear();
                    grid.Columns.Clear();
                }

                // 2) Controls
                if (clbY != null)
                {
                    clbY.BeginUpdate();
                    clbY.Items.Clear();
                    clbY.EndUpdate();
                }

                if (cboX != null)
                {
                    cboX.BeginUpdate();
                    cboX.Items.Clear();
                    // Setting -1 raises SelectedIndexChanged, which returns at once because
                    // _suspendRefresh is set.
                    cboX.SelectedIndex = -1;
                    cboX.EndUpdate();
                }

                // 3) Chart: clear everything & reset axes fully
                if (chart != null)
                {
                    chart.Series.Clear();
                    ClearHoverValueAnnotations();
                    if (_valueTag != null) _valueTag.Visible = false;
                    if (_vLine != null) _vLine.Visible = false;

                    var area = chart.ChartAreas["area"];
                    if (area != null)
                    {
                        // Units so we don't display the previous file’s mapping
                        area.AxisX.Title = "Time (s)";
                        area.AxisY.Title = "RPM";
                        area.AxisY2.Title = "Other";

                        // Completely clear stored min/max (critical; otherwise old 0–64 remains)
                        area.AxisX.Minimum = double.NaN;
                        area.AxisX.Maximum = double.NaN;
                        area.AxisY.Minimum = double.NaN;
                        area.AxisY.Maximum = double.NaN;
                        area.AxisY2.Minimum = double.NaN;
                        area.AxisY2.Maximum = double.NaN;

                        // Reset any zoom/pan
                        area.AxisX.ScaleView.ZoomReset(0);
                        area.AxisY.ScaleView.ZoomReset(0);
                    }
                }

                // 4) Reset scrollbar so no objects are off the right edge
                if (hScroll != null)
                {
                    hScroll.Minimum = 0;
                    hScroll.Maximum = 1;
                    hScroll.LargeChange = 1;
                    hScroll.SmallChange = 1;
                    hScroll.Value = 0;
                    hScroll.Visible = false;
                }

                // 5) Reset plot/hover state
                _table = null;
                _timeSeconds = null;
                _numericColumns.Clear();
                _timeColumnName = null;

                _lastPlottedX = null;
                _lastPlottedRows = null;

                // Ensures the hover can't use stale values from the last file
                _lastStart = 0;
                _lastEnd = -1;
                _lastXIsTime = true;     // doesn't matter until rows exist; will be overridden
                _lastXCol = null;
                _lastXFirst = 0;
                _lastXLast = 1;

                // Cleared so the next file's series take palette colors from the start again.
                _seriesColors.Clear();
            }
            finally
            {
                _suspendRefresh = false;
            }
        }

        /// <summary>
        /// Returns NaN for a row outside the table or a cell that does not parse. _table must be
        /// loaded and must contain col, or the lookup throws.
        /// </summary>
        private double GetDouble(int row, string col)
        {
            if (row < 0 || row >= _table.Rows.Count) return double.NaN;
            var s = (_table.Rows[row][col] ?? "0").ToString();
            double v;
            if (!TryParseLooseDouble(s, out v))
                return double.NaN;
            return v;
        }

        /// <summary>
        /// Puts the crosshair line and value tag back on the chart if they are missing from its
        /// annotations. A null field is recreated; an existing object is re-attached to the area's
        /// axes. Runs before each refresh and each mouse move.
        /// </summary>
        private void EnsureAnnotations()
        {
            if (chart == null) return;
            var area = chart.ChartAreas["area"];

            // Ensure crosshair line is present
            if (_vLine == null)
            {
                _vLine = new VerticalLineAnnotation
                {
                    AxisX = area.AxisX,
                    AxisY = area.AxisY,
                    ClipToChartArea = "area",
                    IsInfinitive = true,
                    LineDashStyle = ChartDashStyle.Dash,
                    LineWidth = 1,
                    LineColor = Color.FromArgb(220, 220, 220),
                    Visible = false
                };
                chart.Annotations.Add(_vLine);
            }
            else if (!chart.Annotations.Contains(_vLine))
            {
                _vLine.AxisX = area.AxisX;
                _vLine.AxisY = area.AxisY;
                _vLine.ClipToChartArea = "area";
                chart.Annotations.Add(_vLine);
            }

            // Ensure value tag exists and is attached
            if (_valueTag == null)
            {
                _valueTag = new TextAnnotation
                {
                    AxisX = area.AxisX,
                    AxisY = area.AxisY,
                    ClipToChartArea = "area",
                    Alignment = ContentAlignment.TopLeft,
                    IsSizeAlwaysRelative = false,
                    BackColor = Color.FromArgb(180, 32, 32, 32),
                    ForeColor = Color.WhiteSmoke,
                    LineDashStyle = ChartDashStyle.Solid,
                    Font = new Font("Segoe UI", 10),
                    Visible = false
                };
                chart.Annotations.Add(_valueTag);
            }
            else if (!chart.Annotations.Contains(_valueTag))
            {
                _valueTag.AxisX = area.AxisX;
                _valueTag.AxisY = area.AxisY;
                _valueTag.ClipToChartArea = "area";
                chart.Annotations.Add(_valueTag);
            }
        }


        /*
         START - Smooth Scrolling activity path
         */
        private int EstimateNearestRowIndex(double axisXValue)
        {
            // Project request x onto the last plotted row range
            if (_lastXIsTime && _lastXLast != _lastXFirst)
            {
                double t = (axisXValue - _lastXFirst) / (_lastXLast - _lastXFirst);
                if (double.IsNaN(t) || double.IsInfinity(t)) t = 0;
                t = Math.Max(0, Math.Min(1, t));

                int n = (_lastEnd - _lastStart) + 1; // window length
                int offset = (int)Math.Round(t * (n - 1));
                return _lastStart + offset;
            }

            // Non-time X: same linear projection
            if (_lastXLast != _lastXFirst)
            {
                double u = (axisXValue - _lastXFirst) / (_lastXLast - _lastXFirst);
                if (double.IsNaN(u) || double.IsInfinity(u)) u = 0;
                u = Math.Max(0, Math.Min(1, u));

                int n = (_lastEnd - _lastStart) + 1;
                int offset = (int)Math.Round(u * (n - 1));
                return _lastStart + offset;
            }

            return (_lastStart + _lastEnd) / 2; // degenerate fallback
        }

        /// <summary>
        /// Reads the whole file with TextFieldParser using the prescanned delimiter, and every
        /// column is a string. A header row gives the column names: trimmed, byte-order mark
        /// removed, blanks replaced, duplicates suffixed. Without a header the columns are named
        /// Column1, Column2… and the first row becomes data. Longer rows add Extra_ columns and
        /// shorter rows are padded with empty cells. Rows with at most one non-blank cell are
        /// dropped unless the table has a single column.
        /// </summary>
        private void LoadToDataTable(string path, out DataTable table)
        {
            table = new DataTable();

            var pre = PrescanCsv(path);
            char delim = pre.Delim;

            using (var tfp = new TextFieldParser(path))
            {
                tfp.HasFieldsEnclosedInQuotes = true;
                tfp.TextFieldType = FieldType.Delimited;
                tfp.SetDelimiters(delim.ToString());

                // advance to the chosen header line index (0-based)
                int lineNo = -1;
                // Skips HeaderLineIndex lines. Example: index 2 reads two lines and leaves the
                // third for ReadFields.
                while (!tfp.EndOfData && lineNo < pre.HeaderLineIndex - 1)
                {
                    tfp.ReadLine(); lineNo++;
                }

                // Nothing left to read means an empty file; the exception is reported by
                // OpenLogFromPath.
                var firstFields = tfp.ReadFields();  // header or first data row
                if (firstFields == null) throw new InvalidDataException("Empty CSV.");

                if (pre.HasHeader)
                {
                    // dedupe header names: BOM trim, empty → ColumnN, duplicates → _1, _2...
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < firstFields.Length; i++)
                    {
                        // Example: header Time,RPM,,rpm gives Time, RPM, Column2 and rpm_1,
                        // because names are compared ignoring case.
                        string raw = (firstFields[i] ?? $"Column{i}").Trim().Trim('\uFEFF');
                        if (string.IsNullOrEmpty(raw)) raw = $"Column{i}";
                        string baseName = raw; int k = 1;
                        while (!seen.Add(raw)) raw = $"{baseName}_{k++}";
                        table.Columns.Add(raw, typeof(string));
                    }
                }
                else
                {
                    // no header: synth columns and treat the first row as data
                    for (int i = 0; i < firstFields.Length; i++)
                        table.Columns.Add($"Column{i + 1}", typeof(string));

                    var first = table.NewRow();
                    for (int c = 0; c < table.Columns.Count; c++)
                        first[c] = (firstFields[c] ?? string.Empty).Trim();
                    table.Rows.Add(first);
                }

                while (!tfp.EndOfData)
                {
                    var fields = tfp.ReadFields();
                    if (fields == null) continue;

                    // Array.Resize pads with nulls, which become empty strings below.
                    if (fields.Length < table.Columns.Count)
                        Array.Resize(ref fields, table.Columns.Count);
                    else if (fields.Length > table.Columns.Count)
                    {
                        // grow lazily
                        for (int i = table.Columns.Count; i < fields.Length; i++)
                            table.Columns.Add($"Extra_{i + 1}", typeof(string));
                    }

                    // Example: a table of 3 columns and a 5-field row adds Extra_4 and Extra_5,
                    // and earlier rows hold DBNull in the new columns.
                    var row = table.NewRow();
                    for (int c = 0; c < table.Columns.Count; c++)
                        row[c] = (fields[c] ?? string.Empty).Trim();

                    // skip rows with at most one filled cell (unless the table has a single column)
                    int filled = 0;
                    for (int c = 0; c < table.Columns.Count; c++)
                        if (!string.IsNullOrWhiteSpace(row[c]?.ToString())) filled++;

                    // Example: with 10 columns, a row holding only a timestamp is dropped, while a
                    // single-column file keeps every row.
                    if (filled > 1 || table.Columns.Count <= 1) table.Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// Clamps the index into the grid and selects that row alone. It scrolls only when the row
        /// is outside the displayed rows, placing it about half a screen from the top. Example:
        /// with 20 visible rows and an off-screen target of 500, the first displayed row becomes
        /// 490.
        /// </summary>
        private void SelectGridRowEnsureVisible(int rowIndex)
        {
            if (grid == null || grid.Rows.Count == 0) return;

            // Clamp
            if (rowIndex < 0) rowIndex = 0;
            if (rowIndex >= grid.Rows.Count) rowIndex = grid.Rows.Count - 1;

            // Select the row
            grid.ClearSelection();
            grid.Rows[rowIndex].Selected = true;

            // Only move the grid if the row is NOT fully visible
            try
            {
                int first = grid.FirstDisplayedScrollingRowIndex;
                int visibleRows = grid.DisplayedRowCount(false);

                bool inView = (first >= 0) && (rowIndex >= first) && (rowIndex < first + visibleRows);

                if (!inView)
                {
                    // Bring it roughly into the middle instead of always at top
                    grid.FirstDisplayedScrollingRowIndex =
                        Math.Max(0, rowIndex - Math.Max(1, visibleRows / 2));
                }
            }
            catch { /* ignore early WinForms init exceptions */ }
        }

        // Returns e.g. "2 days ago" or "in 1 hour"
        private static string FormatRelativeTime(DateTime from, DateTime to)
        {
            // Picks the smallest unit whose bucket holds the gap and rounds to it; a month counts
            // as 30 days and a year as 365. Example: 45 days gives "2 months ago", and 90 minutes
            // gives "2 hours ago", because 1.5 rounds to even.
            string S(int n) => n != 1 ? "s" : "";

            // A from later than to reads as the future, with "in …" wording.
            bool future = to < from;
            TimeSpan diff = future ? (from - to) : (to - from);

            // Simple buckets
            if (diff.TotalSeconds < 60)
            {
                int s = Math.Max(0, (int)Math.Round(diff.TotalSeconds));
                return future ? $"in {s} second{S(s)}" : $"{s} second{S(s)} ago";
            }
            if (diff.TotalMinutes < 60)
            {
                int m = (int)Math.Round(diff.TotalMinutes);
                return future ? $"in {m} minute{S(m)}" : $"{m} minute{S(m)} ago";
            }
            if (diff.TotalHours < 24)
            {
                int h = (int)Math.Round(diff.TotalHours);
                return future ? $"in {h} hour{S(h)}" : $"{h} hour{S(h)} ago";
            }
            if (diff.TotalDays < 30)
            {
                int d = (int)Math.Round(diff.TotalDays);
                return future ? $"in {d} day{S(d)}" : $"{d} day{S(d)} ago";
            }
            if (diff.TotalDays < 365)
            {
                int mo = (int)Math.Round(diff.TotalDays / 30.0);
                if (mo < 1) mo = 1;
                return future ? $"in {mo} month{S(mo)}" : $"{mo} month{S(mo)} ago";
            }

            int y = (int)Math.Round(diff.TotalDays / 365.0);
            if (y < 1) y = 1;
            return future ? $"in {y} year{S(y)}" : $"{y} year{S(y)} ago";
        }

        /// <summary>
        /// Title shows the app name, file name, relative age and creation time. If anything fails,
        /// such as the file vanishing or access being denied, only the app name is shown.
        /// </summary>
        private void UpdateFormTitleWithFileInfo(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                var created = fi.CreationTime;
                var now = DateTime.Now;

                string rel = FormatRelativeTime(created, now);

                this.Text = $"{appName} - {fi.Name} — created {rel} " +
                            $"(created on {created:MMM d, yyyy h:mm tt} ) ";
            }
            catch
            {
                // Fallback if something odd happens
                this.Text = appName;
            }
        }

        private static char DetectDelimiter(string path)
        {
            // Read a few non-empty lines from the start
            using (var sr = new StreamReader(path))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Skip common comment lines
                    if (line.TrimStart().StartsWith("#")) continue;

                    // Count candidate delimiters (simple heuristic)
                    int commas = 0, tabs = 0, semis = 0;
                    for (int i = 0; i < line.Length; i++)
                    {
                        char c = line[i];

                        if (c == '\t') tabs++;
                        else if (c == ',') commas++;
                        else if (c == ';') semis++;
                    }

                    // Prefer the most frequent plausible delimiter
                    if (tabs >= commas && tabs >= semis) return '\t';
                    if (commas >= tabs && commas >= semis) return ',';
                    if (semis >= tabs && semis >= commas) return ';';

                    break; // use the first real line
                }
            }

            // Fallback
            return ',';
        }

        /// <summary>
        /// Creates the settings folder under local application data before the first write.
        /// </summary>
        private void EnsureSettingsDir()
        {
            var dir = Path.GetDirectoryName(_settingsPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Writes the two keys watchFolder and lastCheckedY as a JSON object with only backslash
        /// and quote escaped, replacing the whole file each time. Any I/O error is swallowed, so a
        /// failed save does not interrupt the UI.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                EnsureSettingsDir();

                // super simple JSON writer (no external deps)
                var sb = new StringBuilder();
                sb.Append("{");
                sb.Append($"\"watchFolder\":\"{JsonEscape(_watchFolder ?? "")}\",");

                sb.Append("\"lastCheckedY\":[");
                for (int i = 0; i < _lastCheckedY.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append("\"").Append(JsonEscape(_lastCheckedY[i])).Append("\"");
                }
                sb.Append("]");

                sb.Append("}");
                File.WriteAllText(_settingsPath, sb.ToString());
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Reads the two keys back by text search instead of a JSON parser. The watch folder runs
        /// to the next double quote and then has escaped quotes and doubled backslashes turned
        /// back. The Y list comes from ParseJsonStringArray. A missing file leaves the defaults,
        /// and read errors are swallowed.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(_settingsPath)) return;
                var text = File.ReadAllText(_settingsPath);

                // tiny parser for our known keys
                var wfKey = "\"watchFolder\":\"";
                int wf = text.IndexOf(wfKey, StringComparison.OrdinalIgnoreCase);
                if (wf >= 0)
                {
                    wf += wfKey.Length;
                    int wfEnd = text.IndexOf("\"", wf, StringComparison.OrdinalIgnoreCase);
                    if (wfEnd > wf)
                    {
                        var s = text.Substring(wf, wfEnd - wf);
                        _watchFolder = s.Replace("\\\"", "\"").Replace("\\\\", "\\");
                    }
                }

                // The list is cleared even when the file lacks that key, so an old selection does
                // not survive a load.
                _lastCheckedY.Clear();
                var arr = ParseJsonStringArray(text, "lastCheckedY");
                foreach (var item in arr) _lastCheckedY.Add(item);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Opens the dialog at the current folder if it still exists. On OK it saves, restarts the
        /// watcher and marks the CSVs already there as seen, so only files added afterwards prompt.
        /// </summary>
        private void ChooseWatchFolder()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Choose a folder to watch for new CSV logs";
                if (!string.IsNullOrEmpty(_watchFolder) && Directory.Exists(_watchFolder))
                    dlg.SelectedPath = _watchFolder;

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _watchFolder = dlg.SelectedPath;
                    SaveSettings();
                    RestartWatcher();
                    PrimeSeenFiles();
                    MessageBox.Show(this, "Watching: " + _watchFolder, "Watch Folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        /// <summary>
        /// Tears down any previous watcher, detaching its handlers, then watches *.csv in the top
        /// level of _watchFolder for creations and renames. No watcher is left when the folder is
        /// empty or missing. Its events arrive on worker threads, which is why the handlers below
        /// only lock and post to the UI thread.
        /// </summary>
        private void RestartWatcher()
        {
            try
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Created -= Watcher_Created;
                    _watcher.Renamed -= Watcher_Renamed;
                    _watcher.Dispose();
                    _watcher = null;
                }

                if (string.IsNullOrEmpty(_watchFolder)) return;
                if (!Directory.Exists(_watchFolder)) return;

                _watcher = new FileSystemWatcher(_watchFolder, "*.csv")
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime
                };
                _watcher.Created += Watcher_Created;
                _watcher.Renamed += Watcher_Renamed;
                // Events are raised only after both handlers are attached.
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to start watcher:\n" + ex.Message, "Watcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Replaces the seen set with the full paths of the CSVs now in the folder. An error leaves
        /// the set empty or partly filled.
        /// </summary>
        private void PrimeSeenFiles()
        {
            lock (_seenFiles) _seenFiles.Clear();
            try
            {
                if (string.IsNullOrEmpty(_watchFolder)) return;
                if (!Directory.Exists(_watchFolder)) return;

                // Stored as full paths so they compare equal to the GetFullPath values built from
                // watcher events.
                var files = Directory.EnumerateFiles(_watchFolder, "*.csv");
                foreach (var f in files)
                    lock (_seenFiles) _seenFiles.Add(Path.GetFullPath(f));
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// A drag on X or Y becomes a zoom on that axis, with start and end swapped when dragged
        /// backwards. A zero-width or NaN selection zooms nothing. The selection box is cleared in
        /// every case, so only the zoom remains.
        /// </summary>
        private void Chart_SelectionRangeChanged(object sender, CursorEventArgs e)
        {
            var area = chart.ChartAreas["area"];

            if (e.Axis.AxisName == AxisName.X)
            {
                // drag on X → zoom X, clear the selection box
                double startX = e.NewSelectionStart;
                double endX = e.NewSelectionEnd;
                if (!double.IsNaN(startX) && !double.IsNaN(endX) && Math.Abs(endX - startX) > double.Epsilon)
                {
                    if (endX < startX) { var tmp = startX; startX = endX; endX = tmp; }
                    area.AxisX.ScaleView.Zoom(startX, endX);
                }
                area.CursorX.SelectionStart = double.NaN;
                area.CursorX.SelectionEnd = double.NaN;
            }
            else if (e.Axis.AxisName == AxisName.Y)
            {
                // drag on Y → zoom Y, clear the selection box
                double startY = e.NewSelectionStart;
                double endY = e.NewSelectionEnd;
                if (!double.IsNaN(startY) && !double.IsNaN(endY) && Math.Abs(endY - startY) > double.Epsilon)
                {
                    if (endY < startY) { var tmp = startY; startY = endY; endY = tmp; }
                    area.AxisY.ScaleView.Zoom(startY, endY);
                }
                area.CursorY.SelectionStart = double.NaN;
                area.CursorY.SelectionEnd = double.NaN;
            }
        }
        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            HandlePotentialNewCsv(e.FullPath);
        }

        /// <summary>
        /// Renames go through the same check as creations, so a file renamed to .csv inside the
        /// folder is also offered.
        /// </summary>
        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            HandlePotentialNewCsv(e.FullPath);
        }

        /// <summary>
        /// Runs on a watcher thread. It keeps only .csv paths not yet seen and posts them to the UI
        /// thread. The path is not added to the set here, so two events for one file may both be
        /// posted.
        /// </summary>
        private void HandlePotentialNewCsv(string path)
        {
            string full = Path.GetFullPath(path);

            if (!full.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                return;

            // already seen → ignore
            lock (_seenFiles)
                if (_seenFiles.Contains(full))
                    return;

            // File is new → handle on UI thread
            BeginInvoke(new Action(() => PromptAndLoadNewCsv(full)));
        }

        /// <summary>
        /// Asks before loading. Answering No still leaves the file marked seen, so it is not
        /// offered again. Loading is tried five times, 200 ms apart, with OpenLogFromPath throwing
        /// its errors back here; after the fifth failure a warning is shown.
        /// </summary>
        private void PromptAndLoadNewCsv(string fullPath)
        {
            // mark as seen so repeated events don’t re-prompt; a duplicate queued before that stops here
            lock (_seenFiles)
                if (!_seenFiles.Add(fullPath)) return;

            // The file may have gone between the event and this point; then nothing is shown.
            if (!File.Exists(fullPath)) return;

            var result = MessageBox.Show(
                this,
                "New CSV detected:\n" + fullPath + "\n\nLoad it now?",
                "New Log Found",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
                return;

            // Try to open; covers locked/still-writing files with a short retry
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    OpenLogFromPath(fullPath, true);
                    return; // success
                }
                catch
                {
                    // file may still be written/locked; wait a bit and retry
                    Thread.Sleep(200);
                }
            }

            MessageBox.Show(
                this,
                "Could not open the new CSV (it may still be in use).",
                "Open Failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        /// <summary>
        /// base first raises FormClosing; then settings are saved and the watcher is stopped and
        /// disposed.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            SaveSettings();

            try
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                    _watcher = null;
                }
            }
            catch { }
        }
        /// <summary>
        /// Removes only the per-series tags made on hover, not the reused crosshair line or value
        /// tag. Removal errors are ignored.
        /// </summary>
        private void ClearHoverValueAnnotations()
        {
            if (_hoverValueAnns.Count == 0) return;
            foreach (var a in _hoverValueAnns)
            {
                try { chart.Annotations.Remove(a); } catch { }
            }
            _hoverValueAnns.Clear();
        }

        /*
         START - Grid to Chart Sync logic
         */

        private void Grid_CurrentCellChanged(object sender, EventArgs e)
        {
            // Both grid events come here and to the handler below, so one click can re-center
            // twice; both calls compute the same window.
            if (_suppressGridSelectionHandlers) return;

            int r = GetSelectedRowIndex();
            if (r >= 0) CenterChartOnRow(r);
        }

        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            if (_suppressGridSelectionHandlers) return;

            int r = GetSelectedRowIndex();
            if (r >= 0) CenterChartOnRow(r);
        }

        /// <summary>
        /// The current cell's row wins over the first selected row. Returns -1 when the grid has
        /// neither.
        /// </summary>
        private int GetSelectedRowIndex()
        {
            if (grid?.CurrentCell != null)
                return grid.CurrentCell.RowIndex;
            if (grid?.SelectedRows != null && grid.SelectedRows.Count > 0)
                return grid.SelectedRows[0].Index;
            return -1;
        }

        /// <summary>
        /// Moves the window so the row sits in its middle, clamped to the file's ends. Example:
        /// 5000 rows with a window of 500 give start 750 for row 1000, start 0 for row 100, and
        /// start 4500 for row 4900. The refresh is flagged as grid-driven so it leaves the grid
        /// selection alone.
        /// </summary>
        private void CenterChartOnRow(int rowIndex)
        {
            if (_table == null || _table.Rows.Count == 0) return;

            int total = _table.Rows.Count;
            rowIndex = Math.Max(0, Math.Min(rowIndex, total - 1));

            int window = _windowRows;
            int maxStart = Math.Max(0, total - window);

            int desiredStart = Math.Max(0, Math.Min(rowIndex - window / 2, maxStart));
            try
            {
                _inGridToChartSync = true;
                hScroll.Value = desiredStart;
                RefreshChart();          // repaint once with the new window
            }
            finally
            {
                _inGridToChartSync = false;
            }
        }
        /*
         END - Grid to Chart Sync logic
         */

        /*
         START - Right-Click Menu on graph and Save
         */

        private void Chart_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // capture a high‑res snapshot with annotations (before the menu opens)
                SnapChartWithAnnotations(2);
                // place menu immediately below-right of the cursor
                int x = Math.Max(0, e.X - 5);
                int y = Math.Max(0, e.Y);
                // Shown at the cursor shifted 5 px left, with both coordinates kept non-negative.
                _chartMenu?.Show(chart, new Point(x, y));
            }
        }
        /// <summary>
        /// Finds the installed JPEG encoder by format GUID. Null makes callers use the default JPEG
        /// save.
        /// </summary>
        private static ImageCodecInfo GetJpegEncoder()
        {
            foreach (var ci in ImageCodecInfo.GetImageEncoders())
                if (ci.FormatID == ImageFormat.Jpeg.Guid) return ci;
            return null;
        }
        /// <summary>
        /// Copies the live chart through its serializer into an off-screen chart scale times as
        /// large, renders that as PNG, then re-encodes it as JPEG at the given quality and marks it
        /// 300 DPI. Example: an 1100×500 chart at scale 2 renders 2200×1000. The finally block
        /// disposes every stream, the bitmap and the copy, whether or not rendering succeeds.
        /// </summary>
        private byte[] RenderChartJpegAtScale(int scale, long quality = 92)
        {
            MemoryStream clone = null, pngStream = null, outJpg = null;
            Chart crisp = null;
            Bitmap bmp = null;

            try
            {
                crisp = new Chart();
                crisp.AntiAliasing = chart.AntiAliasing;
                crisp.TextAntiAliasingQuality = chart.TextAntiAliasingQuality;
                crisp.BackColor = chart.BackColor;

                clone = new MemoryStream();
                // Content All saves everything the serializer covers; the copy's size is set
                // separately afterwards.
                chart.Serializer.Content = SerializationContents.All;
                chart.Serializer.Save(clone);
                clone.Position = 0;

                crisp.Serializer.Content = SerializationContents.All;
                crisp.Serializer.Load(clone);

                int cw = Math.Max(1, chart.Width * scale);
                int ch = Math.Max(1, chart.Height * scale);
                crisp.Width = cw;
                crisp.Height = ch;

                pngStream = new MemoryStream();
                crisp.SaveImage(pngStream, ChartImageFormat.Png);
                pngStream.Position = 0;

                bmp = new Bitmap(pngStream);
                // Only the resolution metadata changes; the pixel size stays that of the scaled
                // render.
                bmp.SetResolution(300f, 300f);

                outJpg = new MemoryStream();
                var encoder = GetJpegEncoder();
                if (encoder != null)
                {
                    var ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                    bmp.Save(outJpg, encoder, ep);
                }
                else
                {
                    bmp.Save(outJpg, ImageFormat.Jpeg);
                }

                // ToArray copies the bytes out before finally disposes the stream.
                return outJpg.ToArray();
            }
            finally
            {
                if (bmp != null) bmp.Dispose();
                if (outJpg != null) outJpg.Dispose();
                if (pngStream != null) pngStream.Dispose();
                if (clone != null) clone.Dispose();
                if (crisp != null) crisp.Dispose();
            }
        }

        // Call once while the menu is visible (when we KNOW annotations are present)
        private void SnapChartWithAnnotations(int scale)
        {
            // Renders at quality 100. Any error leaves no snapshot, so Save photo falls back to
            // the live chart.
            try
            {
                _lastSnapshotJpegHiRes = RenderChartJpegAtScale(scale, 100);
            }
            catch
            {
                _lastSnapshotJpegHiRes = null;
            }
        }

        /// <summary>
        /// Suggests &lt;log name&gt;_chart.jpg in the log's folder, or chart_chart.jpg in Pictures
        /// when no file is loaded. The right-click snapshot is decoded and saved again at quality
        /// 100; without one, the chart saves itself at its on-screen size.
        /// </summary>
        private void SaveChartAsJpeg()
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Save chart as JPEG";
                sfd.Filter = "JPEG Image (*.jpg)|*.jpg";

                string defDir = !string.IsNullOrEmpty(_currentFilePath)
                    ? Path.GetDirectoryName(_currentFilePath)
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

                string baseName = !string.IsNullOrEmpty(_currentFilePath)
                    ? Path.GetFileNameWithoutExtension(_currentFilePath)
                    : "chart";

                sfd.InitialDirectory = defDir;
                sfd.FileName = baseName + "_chart.jpg";

                if (sfd.ShowDialog(this) != DialogResult.OK) return;

                if (_lastSnapshotJpegHiRes != null)
                {
                    using (var ms = new MemoryStream(_lastSnapshotJpegHiRes))
                    using (var srcBmp = new Bitmap(ms))
                    {
                        var encoder = ImageCodecInfo
                                       .GetImageEncoders()
                                       .FirstOrDefault(ci => ci.FormatID == ImageFormat.Jpeg.Guid);

                        if (encoder != null)
                        {
                            var ep = new EncoderParameters(1);
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
                            srcBmp.Save(sfd.FileName, encoder, ep);
                        }
                        else
                        {
                            srcBmp.Save(sfd.FileName, ImageFormat.Jpeg);
                        }
                    }
                    return;
                }

                // fallback: original save path
                chart.SaveImage(sfd.FileName, ChartImageFormat.Jpeg);
            }
        }


        /*
         END - Right-Click Menu on graphic and save
         */


        private static string JsonEscape(string s)
        {
            // Escapes only backslash and double quote, which is all LoadSettings and
            // ParseJsonStringArray undo. Backslash goes first so the backslashes added for quotes
            // are not doubled.
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
        /// <summary>
        /// Parses {"key":["a","b","c"]} ignoring whitespace; extremely simple and robust for our use.
        /// </summary>
        private static List<string> ParseJsonStringArray(string text, string key)
        {
            var list = new List<string>();
            try
            {
                string pat = "\"" + key + "\":[";
                // The key is found ignoring case. A missing key, or no ']' after it, gives an
                // empty list.
                int start = text.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
                if (start < 0) return list;

                start += pat.Length;
                // The array ends at the first ] outside quotes, so a saved name may contain ].
                int end = text.IndexOf("]", start);
                if (end < 0) return list;

                // Walks from just after '[' to the end of the text, stopping at the first ']' met
                // outside quotes.
                string arr = text.Substring(start);
                // walk the quoted values, honouring \" and \\ escapes
                bool inQuote = false;
                var sb = new StringBuilder();
                for (int i = 0; i < arr.Length; i++)
                {
                    char c = arr[i];
                    if (!inQuote)
                    {
                        if (c == '\"') { inQuote = true; sb.Clear(); continue; }
                        if (c == ']') break;
                    }
                    else
                    {
                        // A backslash takes the next character literally: a quote after it gives a
                        // quote, a backslash gives a backslash, and any other character is kept
                        // without the backslash.
                        if (c == '\\' && i + 1 < arr.Length)
                        {
                            char n = arr[++i];
                            if (n == '\"') sb.Append('\"');
                            else if (n == '\\') sb.Append('\\');
                            else sb.Append(n);
                            continue;
                        }
                        if (c == '\"')
                        {
                            inQuote = false;
                            // Values are trimmed and empty ones dropped: ["RPM","  ","Throttle"]
                            // gives RPM and Throttle.
                            var val = sb.ToString().Trim();
                            if (val.Length > 0) list.Add(val);
                            continue;
                        }
                        sb.Append(c);
                    }
                }
            }
            catch { /* ignore */ }
            return list;
        }
    }
}
