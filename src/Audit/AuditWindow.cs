/*
 * Builds and runs a non-modal WPF window that starts an area audit through a host interface and
 * shows what it finds. The constructor loads the layout from an embedded XAML resource and finds
 * controls by name. It then builds the threshold fields and per-check toggles, fills them from
 * saved settings, restores the preview layout and wires the events. Run validates and saves the
 * settings, marks the window busy and hands it to the host. The host's callback to Analyze,
 * Present or Fail stores the input and result and refills the counters, filter lists, summary and
 * notes. Apply turns the result into the filtered, sorted shown list, which feeds the grid, the
 * preview card, navigation and CSV export.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace XmlAgrZones.Audit
{
    /// <summary>Окно «Анализ площадей»: немодальная панель вне модального цикла Revit.</summary>
    public class AuditWindow
    {
        /// <summary>
        /// OnClosed clears this only while it still refers to the closing window, so a later window
        /// stored here is not cleared when an earlier one closes.
        /// </summary>
        public static AuditWindow Current = null;
        /// <summary>
        /// Every control is looked up by name inside this window, so the names passed to F must
        /// exist in the embedded XAML.
        /// </summary>
        public readonly Window W;
        /// <summary>
        /// Each placeholder starts with a dash, and CodeOf relies on that to return null, meaning
        /// no code filter. Apply compares the level and scheme placeholders by value and turns them
        /// into null.
        /// </summary>
        const string AllCodes = "— все коды —", AllLevels = "— все уровни —", AllSchemes = "— все схемы —";
        /// <summary>
        /// Each entry is a code and its caption. BuildCodeChecks makes one toggle per entry, keyed
        /// by the code, and ReadSettings puts every unchecked code into Cfg.Disabled.
        /// </summary>
        public static readonly string[][] Checks = new[] {
            new[]{"Z01","зона не размещена / не окружена"},new[]{"Z02","площадь ≠ площади контура"},
            new[]{"Z03","параметр-копия площади зоны"},new[]{"Z04","площадь вне границ / щель"},
            new[]{"Z05","отверстия в контуре"},new[]{"Z06","перекрытие зон одной схемы"},
            new[]{"Z07","контур относительно наружных стен"},new[]{"Z08","пустые обязательные параметры"},
            new[]{"Z09","подземный уровень в СПП"},new[]{"Z10","выброс площади по уровням"},
            new[]{"Z11","дубль зоны"},new[]{"R01","помещение не размещено / не окружено"},
            new[]{"R02","помещение вне зоны"},new[]{"R03","параметр-копия площади помещения"},
            new[]{"R04","малая высота помещения"},new[]{"R05","дубль номера помещения"},
            new[]{"R06","площадь помещения вне границ"},new[]{"X01","соотношение схем (СПП / общая)"},
            new[]{"X02","помещения и площадь зоны"},new[]{"X03","нет зон / пустая зона"},
            new[]{"S01","площадь квартиры ≠ Σ помещений"},
        };
        /// <summary>
        /// In each scheme-kind combo, item 0 is the automatic choice and item i is Kinds[i - 1].
        /// The order of this array therefore decides what each combo position means.
        /// </summary>
        static readonly SchemeKind[] Kinds = { SchemeKind.Other, SchemeKind.Spp, SchemeKind.Total, SchemeKind.Apartments, SchemeKind.NonResidential };

        /// <summary>
        /// ReadSettings writes thresholds straight into this object, so AuditCore.Run sees the new
        /// values through Cfg without a separate copy.
        /// </summary>
        public AuditConfig Cfg { get { return cfg.AuditCfg; } }
        public bool IsClosed => closed;
        public bool IsBusy => busy;
        /// <summary>
        /// btnRun is assigned late in the constructor, so the null check keeps SetBusy harmless if
        /// it runs before that point.
        /// </summary>
        void SetBusy(bool b) { busy = b; if (btnRun != null) btnRun.IsEnabled = !b; }
        /// <summary>
        /// Lets the host clear the busy state without delivering a result. After the window closes
        /// it does nothing.
        /// </summary>
        public void EndRun() { if (!closed) SetBusy(false); }
        public Issue PreviewIssue => previewIssue;

        /// <summary>
        /// Looks up a named element in the window's namescope and casts it. A missing name gives
        /// null, and an element of another type makes the cast throw.
        /// </summary>
        T F<T>(string name) where T : class => (T)W.FindName(name);

        /// <summary>
        /// One numeric threshold: the check code, label, tooltip, the name of the public double
        /// field in AuditConfig it edits, and the allowed inclusive range. Fi is that field found
        /// by reflection, and Box is the text box created for it.
        /// </summary>
        class NumField
        {
            public string Code, Label, Tip, Field;
            public double Min, Max;
            public FieldInfo Fi;
            public TextBox Box;
        }
        readonly List<NumField> numFields = new List<NumField>();
        readonly Dictionary<string, CheckBox> codeChecks = new Dictionary<string, CheckBox>();
        /// <summary>
        /// The field is resolved by name with reflection. A name that does not match a public field
        /// gives a null Fi, and BuildNumFields drops such entries.
        /// </summary>
        void AddNumField(string code, string field, string label, string tip,
            double min = 0, double max = 1e9)
        {
            numFields.Add(new NumField
            {
                Code = code, Field = field, Label = label, Tip = tip, Min = min, Max = max,
                Fi = typeof(AuditConfig).GetField(field),
            });
        }

        readonly Config cfg; readonly IAuditHost host;
        /// <summary>
        /// ready stays false during construction so control events are ignored. quiet suppresses
        /// combo and selection handlers during changes made in code. busy blocks a second Run while
        /// one is pending. closed turns every public entry point into a no-op.
        /// </summary>
        bool ready, quiet, busy, closed;
        /// <summary>
        /// Debounces the search box: each keystroke restarts the 250 ms interval, and the tick
        /// stops the timer and applies the filter once.
        /// </summary>
        readonly DispatcherTimer searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        // ---- данные ----
        AuditInput input = new AuditInput();
        /// <summary>
        /// Last result, replaced as a whole in Present. Apply, FillFilterCombos, FillSummary and
        /// FillNotes all read from it.
        /// </summary>
        AuditResult result = new AuditResult();
        List<string> collectNotes = new List<string>();
        /// <summary>
        /// Zones indexed by element id for Rect and BuildCard. Present rebuilds it on each result,
        /// and if two zones share an id the later one wins.
        /// </summary>
        Dictionary<long, AZone> zones = new Dictionary<long, AZone>();
        Dictionary<long, ARoom> rooms = new Dictionary<long, ARoom>();
        /// <summary>
        /// The filtered and sorted issues behind the grid. Each grid row carries its position here
        /// in the idx column, so Selected maps rows back even if the grid re-sorts them. Apply
        /// replaces it, and ExportCsv writes it.
        /// </summary>
        List<Issue> shown = new List<Issue>();

        // ---- контролы ----
        Button btnRun;
        /// <summary>
        /// These null-forgiving initializers are overwritten in the constructor by lookups in the
        /// loaded XAML.
        /// </summary>
        readonly TextBlock statErr = null!, statWarn = null!, statInfo = null!, statZones = null!;
        readonly TextBlock statRooms = null!, statusLbl = null!, countLbl = null!;
        readonly ToggleButton tglThr = null!;
        readonly Border thrCard = null!; readonly WrapPanel thrPanel = null!, codesPanel = null!, kindsPanel = null!;
        readonly TextBox tbAreaParams = null!, tbSearch = null!, notesBox = null!;
        readonly CheckBox chkSevE = null!, chkSevW = null!, chkSevI = null!, chkAuto = null!, chkSelect = null!, chkMarker = null!;
        readonly ComboBox cbCode = null!, cbLevel = null!, cbScheme = null!;
        readonly DataGrid issuesGrid = null!, summaryGrid = null!;
        readonly TabItem tabIssues = null!, tabSummary = null!, tabNotes = null!;
        readonly ProgressBar progress = null!;

        // ---- схема места и карточка ----
        public readonly PreviewCanvas Canvas = new PreviewCanvas();
        readonly Grid mainGrid = null!, prevBody = null!;
        readonly GridSplitter splitter = null!;
        readonly Border prevPanel = null!, prevHost = null!;
        readonly DockPanel viewBlock = null!;
        readonly ScrollViewer cardBlock = null!;
        readonly StackPanel cardPanel = null!;
        readonly TextBlock prevCaption = null!;
        readonly WrapPanel prevLegend = null!;
        readonly CheckBox chkPrev = null!;
        /// <summary>
        /// The first selected issue. It is recorded even while the preview is hidden, so
        /// PreviewIssue stays current for the host.
        /// </summary>
        Issue? previewIssue;
        int previewCount;
        /// <summary>
        /// Last width of the preview panel on the side and last height when it sits at the bottom.
        /// SnapshotPrevSize updates them, and SaveCfg stores them.
        /// </summary>
        double prevW = 460, prevH = 250;
        /// <summary>
        /// prevBottom is the requested position. layoutBottom and layoutOn describe the layout
        /// actually applied, so SnapshotPrevSize reads the right dimension before the layout
        /// changes.
        /// </summary>
        bool prevBottom, layoutBottom, layoutOn;

        public AuditWindow(IAuditHost host, IntPtr owner)
        {
            this.host = host;
            cfg = Config.Load();
            // The resource name must match the embedded XAML exactly. If it is missing, the stream
            // is null and loading the window fails.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("XmlAgrZones.AuditWindow.xaml"))
                W = (Window)XamlReader.Load(s);

            statErr = F<TextBlock>("statErr"); statWarn = F<TextBlock>("statWarn"); statInfo = F<TextBlock>("statInfo");
            statZones = F<TextBlock>("statZones"); statRooms = F<TextBlock>("statRooms");
            statusLbl = F<TextBlock>("statusLbl"); countLbl = F<TextBlock>("countLbl");
            tglThr = F<ToggleButton>("tglThr");
            thrCard = F<Border>("thrCard"); thrPanel = F<WrapPanel>("thrPanel");
            codesPanel = F<WrapPanel>("codesPanel"); kindsPanel = F<WrapPanel>("kindsPanel");
            tbAreaParams = F<TextBox>("tbAreaParams"); tbSearch = F<TextBox>("tbSearch"); notesBox = F<TextBox>("notesBox");
            chkSevE = F<CheckBox>("chkSevE"); chkSevW = F<CheckBox>("chkSevW"); chkSevI = F<CheckBox>("chkSevI");
            chkAuto = F<CheckBox>("chkAuto"); chkSelect = F<CheckBox>("chkSelect"); chkMarker = F<CheckBox>("chkMarker");
            cbCode = F<ComboBox>("cbCode"); cbLevel = F<ComboBox>("cbLevel"); cbScheme = F<ComboBox>("cbScheme");
            issuesGrid = F<DataGrid>("issuesGrid"); summaryGrid = F<DataGrid>("summaryGrid");
            tabIssues = F<TabItem>("tabIssues"); tabSummary = F<TabItem>("tabSummary"); tabNotes = F<TabItem>("tabNotes");
            progress = F<ProgressBar>("progress");
            mainGrid = F<Grid>("mainGrid"); prevBody = F<Grid>("prevBody");
            splitter = F<GridSplitter>("splitter"); prevPanel = F<Border>("prevPanel"); prevHost = F<Border>("prevHost");
            viewBlock = F<DockPanel>("viewBlock"); cardBlock = F<ScrollViewer>("cardBlock"); cardPanel = F<StackPanel>("cardPanel");
            prevCaption = F<TextBlock>("prevCaption"); prevLegend = F<WrapPanel>("prevLegend");
            chkPrev = F<CheckBox>("chkPrev");
            // Restores the saved bounds, or falls back to the default size, with a minimum size of
            // 760×500.
            Place(W, cfg.AuditWin, 760, 500, 1180, 800);
            // иконка окна и логотип
            try { F<Image>("logoImg").Source = Res.Png("areaaudit.png"); } catch (Exception) { }
            try { W.Icon = Res.Png("areaaudit.png", 32); } catch (Exception) { }

            // The threshold fields and code toggles must exist before LoadSettings fills them.
            BuildNumFields();
            BuildCodeChecks();
            LoadSettings(cfg.AuditCfg);
            chkAuto.IsChecked = cfg.AuditAutoNav;
            chkSelect.IsChecked = cfg.AuditSelect;
            chkMarker.IsChecked = cfg.AuditMarker;
            tglThr.IsChecked = cfg.AuditThrOpen;
            // Called after the toggle state is restored, so the thresholds card opens or collapses
            // to match.
            ApplyThrOpen();

            prevHost.Child = Canvas;
            // The canvas raises ViewChanged when zoom or pan changes, and the caption shows its
            // scale text.
            Canvas.ViewChanged += UpdateCaption;
            chkPrev.IsChecked = cfg.AuditPrevOn;
            prevBottom = cfg.AuditPrevBottom;
            prevW = cfg.AuditPrevW;
            prevH = cfg.AuditPrevH;
            // At this point layoutOn is still false, so SnapshotPrevSize skips and the saved sizes
            // are used as they are.
            ApplyPrevLayout();
            ShowPreviewEmpty();
            // Until a result arrives, each filter combo holds only its placeholder.
            ResetCombo(cbCode, AllCodes);
            ResetCombo(cbLevel, AllLevels);
            ResetCombo(cbScheme, AllSchemes);
            ShowEmpty();

            searchTimer.Tick += (s, e) => { searchTimer.Stop(); Apply(); };

            F<Button>("btnDonate").Click += (s, e) => Donate();
            btnRun = F<Button>("btnRun");
            btnRun.Click += (s, e) => Run();
            F<Button>("btnThrDefaults").Click += (s, e) =>
            {
                // This resets only the controls. Cfg changes on the next ReadSettings, which
                // happens on Run or on close.
                LoadSettings(new AuditConfig()); Status("Пороги и проверки возвращены к значениям по умолчанию — нажмите «Проверить».");
            };
            chkPrev.Click += (s, e) => { ApplyPrevLayout(); UpdatePreview(); };
            F<Button>("btnPrevFit").Click += (s, e) => Canvas.FitFocus();
            F<Button>("btnPrevAll").Click += (s, e) => Canvas.FitAll();
            // Switches the preview between the side and the bottom. ApplyPrevLayout first saves
            // the current size for the old position.
            F<Button>("btnPrevPos").Click += (s, e) => { prevBottom = !prevBottom; ApplyPrevLayout(); };
            F<Button>("btnGo").Click += (s, e) => Go();
            F<Button>("btnSelect").Click += (s, e) => SelectInModel();
            F<Button>("btnCsv").Click += (s, e) => ExportCsvDialog();
            F<Button>("btnResetFilter").Click += (s, e) => ResetFilters();
            tglThr.Click += (s, e) => ApplyThrOpen();
            foreach (CheckBox c in new[] { chkSevE, chkSevW, chkSevI })
                c.Click += (s, e) => Apply();
            foreach (ComboBox cb in new[] { cbCode, cbLevel, cbScheme })
                cb.SelectionChanged += (s, e) => { if (!ready || quiet) return; Apply(); };
            tbSearch.TextChanged += (s, e) =>
            {
                if (!ready) return;
                searchTimer.Stop(); searchTimer.Start();
            };
            issuesGrid.SelectionChanged += (s, e) => OnSelect();
            // OverRow ensures a double-click on a column header or empty area does not navigate.
            issuesGrid.MouseDoubleClick += (s, e) => { if (OverRow(e.OriginalSource as DependencyObject)) Go(); };

            W.Closed += (s, e) => OnClosed();
            // Makes the host's main window the owner of this window when a handle is given.
            if (owner != IntPtr.Zero) new WindowInteropHelper(W).Owner = owner;
            // Set last, so events raised by the setup above are ignored.
            ready = true;
        }

        public void Show()
        {
            // The window is shown before Run, so it is visible while the host does the work.
            W.Show();   // окно появляется сразу, анализ — отдельным ожиданием Revit
            Run();
        }

        /// <summary>Только строка состояния и индикатор хода.</summary>
        public void Status(string s, double pct = -1)
        {
            if (closed) return;
            statusLbl.Text = s;
            // A negative percentage, the default, resets the progress bar to zero.
            progress.Value = pct < 0 ? 0 : pct;
        }

        // ================= проверка =================
        public void Fail(Exception ex)
        {
            if (closed) return;
            // Clears busy so the user can run again, then shows the full exception text, including
            // the stack trace, in a message box.
            SetBusy(false);
            Status("Ошибка проверки: " + ex.Message);
            MessageBox.Show(W, "Ошибка проверки:\n" + ex, "Анализ площадей");
        }

        /// <summary>Проверка собранных данных и вывод результата.</summary>
        public void Analyze(AuditInput inp, List<string> notes)
        {
            if (closed) return;
            try
            {
                // Scheme-kind overrides chosen by the user are copied from the saved settings into
                // the input on every analysis. Saved integers are cast back to SchemeKind.
                inp.KindOverride = new Dictionary<string, SchemeKind>();
                foreach (var kv in cfg.AuditKinds) inp.KindOverride[kv.Key] = (SchemeKind)kv.Value;
                Status("Проверка по методике…", 92);
                ZonesWindow.DoEvents();
                // Runs the checks synchronously with the current thresholds. Any exception here or
                // while presenting goes to Fail.
                AuditResult res = AuditCore.Run(inp, Cfg);
                Present(inp, res, notes);
            }
            catch (Exception ex) { Fail(ex); }
        }

        public void Present(AuditInput inp, AuditResult res, List<string> notes)
        {
            if (closed) return;
            SetBusy(false);
            input = inp;
            result = res;
            // A null notes list is treated as empty.
            collectNotes = notes ?? new List<string>();
            zones = new Dictionary<long, AZone>();
            foreach (AZone z in inp.Zones) zones[z.Id] = z;
            rooms = new Dictionary<long, ARoom>();
            foreach (ARoom r in inp.Rooms) rooms[r.Id] = r;

            // Counters use invariant culture, so no group separators appear.
            statErr.Text = res.Errors.ToString(CultureInfo.InvariantCulture);
            statWarn.Text = res.Warnings.ToString(CultureInfo.InvariantCulture);
            statInfo.Text = res.Infos.ToString(CultureInfo.InvariantCulture);
            statZones.Text = res.ZonesBad + " из " + res.ZonesTotal;
            statRooms.Text = res.RoomsBad + " из " + res.RoomsTotal;
            // Order matters: the kinds panel and filter combos are rebuilt from the new data
            // before Apply reads the combo selections.
            BuildKinds();
            FillFilterCombos();
            Apply();
            FillSummary();
            FillNotes();
            Status("Проверено: " + inp.DocTitle + " — зон " + res.ZonesTotal + ", помещений " + res.RoomsTotal +
                   ", наружных стен " + inp.Walls.Count + ". Модель не изменялась. " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture), 100);
        }

        /// <summary>
        /// Up to three decimals with a comma separator, for example 0.02 → "0,02" and 1234.5678 →
        /// "1234,568".
        /// </summary>
        static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');

        // ================= интерфейс =================
        void BuildNumFields()
        {
            // Field names must match public double fields of AuditConfig. The list order is the
            // order in the panel and the index order ReadSettings relies on.
            AddNumField("Z02", "AreaTolPct", "допуск площади Revit и контура, %", "Расхождение площади зоны и площади по контуру больше этого процента И абсолютного допуска — ошибка");
            AddNumField("Z02", "AreaTolAbs", "допуск площади Revit и контура, м²", "Абсолютная часть допуска");
            AddNumField("Z03", "ParamTolAbs", "допуск параметра-копии площади, м²", "Z03 и R03: округление до 0,01 допустимо");
            AddNumField("Z04", "MinZoneArea", "мин. площадь зоны, м²", "Меньше — предупреждение");
            AddNumField("Z04", "MaxZoneArea", "макс. площадь зоны, м²", "Больше — предупреждение");
            AddNumField("Z04", "MinCompact", "мин. компактность 4πA/P²", "Меньше — «щель»");
            AddNumField("Z05", "SmallHole", "малое отверстие, м²", "Отверстия меньше — сведение: шахта, колонна, проём?");
            AddNumField("Z05", "BigHole", "крупное отверстие, м²", "С 04.06.2025 вычитаются все проёмы, раньше — только от 36 м²");
            AddNumField("Z06", "OverlapAbs", "перекрытие зон, м²", "Пересечение зон одной схемы больше — двойной счёт");
            AddNumField("Z07", "FaceSearchMin", "зона поиска стен, мин. мм", "max(мин., k·толщина стены)");
            AddNumField("Z07", "FaceSearchK", "зона поиска стен, k", "Множитель толщины стены");
            AddNumField("Z07", "FaceTolMin", "допуск положения контура, мин. мм", "max(мин., k·толщина стены)");
            AddNumField("Z07", "FaceTolK", "допуск положения контура, k", "Множитель толщины стены");
            AddNumField("Z07", "WallBadErrPct", "доля стен «не там» для ошибки, %", "Доля длины наружных стен у контура в чужой позиции");
            AddNumField("Z07", "WallBadWarnPct", "доля стен «не там» для предупр., %", "Ниже ошибки, но не меньше этого");
            AddNumField("Z07", "PackGapMm", "зазор в пакете наружных стен, мм", "Параллельные стены с таким зазором считаются одной");
            // Only this threshold allows negative values, down to -1e6, because elevations below
            // project zero are valid.
            AddNumField("Z09", "UndergroundElevMm", "подземный уровень: отметка ниже, мм", "От нуля проекта; флаг «Подземный этаж» приоритетнее", -1e6, 1e9);
            AddNumField("Z10", "OutlierPct", "выброс площади по уровням, %", "Отличие от медианы по уровням корпуса и схемы");
            AddNumField("R02", "OutTol", "допуск выхода помещения за зону, мм", "Вершины дальше этого от зоны — помещение вне зоны");
            AddNumField("R04", "MinRoomHeight", "мин. высота помещения, мм", "ROOM_HEIGHT (неограниченная высота); в свету не определяется");
            AddNumField("R06", "MinRoomArea", "мин. площадь помещения, м²", "Меньше — предупреждение");
            AddNumField("R06", "MaxRoomArea", "макс. площадь помещения, м²", "Больше — предупреждение");
            AddNumField("X01", "ExtraTol", "допуск сравнения схем, доля", "0,02 = 2 %");
            AddNumField("X01", "SppTotalMin", "СПП / общая: не меньше", "Меньше — ошибка: контуры перепутаны");
            AddNumField("X01", "SppTotalMax", "СПП / общая: не больше", "Больше — предупреждение");
            AddNumField("X02", "RoomsShareMin", "доля помещений в зоне, не меньше", "Меньше — часть помещений не создана или зона велика");
            AddNumField("X02", "RoomsShareMax", "доля помещений в зоне, не больше", "Больше — зона меньше суммы помещений");
            AddNumField("S01", "FlatTol", "допуск площади квартиры, м²", "Параметр квартиры и Σ помещений");

            // Removes thresholds whose field was not found, so LoadSettings and ReadSettings can
            // use Fi without null checks.
            foreach (NumField nf in numFields.Where(x => x.Fi == null).ToList()) numFields.Remove(nf);
            foreach (NumField nf in numFields)
            {
                // One row per threshold: a label that trims with an ellipsis, and a text box in an
                // auto-width column. The tooltip repeats the code and hint.
                var g = new Grid { Width = 340, Margin = new Thickness(0, 0, 14, 6), ToolTip = nf.Code + ": " + nf.Tip };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var lbl = new TextBlock { Text = nf.Code + " · " + nf.Label, Style = (Style)W.FindResource("Note"),
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) };
                nf.Box = new TextBox { ToolTip = nf.Code + ": " + nf.Tip };
                Grid.SetColumn(nf.Box, 1);
                g.Children.Add(lbl);
                g.Children.Add(nf.Box);
                thrPanel.Children.Add(g);
            }
        }

        void BuildCodeChecks()
        {
            foreach (string[] c in Checks)
            {
                // All toggles start checked. LoadSettings then unchecks codes listed in Disabled,
                // and the Tag holds the bare code.
                var ch = new CheckBox { Content = c[0] + " · " + c[1], Style = (Style)W.FindResource("Chip"), Tag = c[0], IsChecked = true,
                    ToolTip = "Выполнять проверку " + c[0] + " — " + c[1] };
                codeChecks[c[0]] = ch;
                codesPanel.Children.Add(ch);
            }
        }

        void LoadSettings(AuditConfig c)
        {
            // Reads each field by reflection and casts it to double, so every threshold field must
            // be a double.
            foreach (NumField nf in numFields) nf.Box.Text = Fmt((double)nf.Fi.GetValue(c));
            foreach (var kv in codeChecks) kv.Value.IsChecked = !c.Disabled.Contains(kv.Key);
            // Joined with "; ", which ReadSettings splits on again.
            tbAreaParams.Text = string.Join("; ", c.AreaParamNames);
        }

        bool ReadSettings(bool silent)
        {
            // All values are parsed first and written only at the end, so one invalid field leaves
            // the thresholds, Disabled and AreaParamNames in Cfg unchanged.
            var vals = new List<double>();
            foreach (NumField nf in numFields)
            {
                // A comma is accepted as the decimal sign: "0,5" becomes "0.5" and parses to 0.5.
                // The range check is inclusive, so a value equal to Min or Max passes.
                if (!double.TryParse((nf.Box.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                    || v < nf.Min || v > nf.Max)
                {
                    if (!silent)
                    {
                        // Opens the thresholds card so the focused box is visible before the
                        // message is shown.
                        thrCard.Visibility = Visibility.Visible; tglThr.IsChecked = true; ApplyThrOpen();
                        nf.Box.Focus();
                        MessageBox.Show(W, "Порог «" + nf.Code + " · " + nf.Label + "» — число от " + Fmt(nf.Min) + " до " + Fmt(nf.Max) + ".",
                            "Анализ площадей");
                    }
                    return false;
                }
                vals.Add(v);
            }
            // vals is in the same order as numFields, so index i writes the value of field i.
            for (int i = 0; i < numFields.Count; i++) numFields[i].Fi.SetValue(Cfg, vals[i]);
            Cfg.Disabled = new HashSet<string>(codeChecks.Where(k => k.Value.IsChecked != true).Select(k => k.Key));
            // Splits on semicolons and line breaks, trims, and drops empty parts. For example "A;
            // B;;\nC" gives A, B and C.
            Cfg.AreaParamNames = (tbAreaParams.Text ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            return true;
        }

        void SaveCfg()
        {
            // Copies check box states, the preview layout and the window bounds into the shared
            // Config, then saves them.
            cfg.AuditAutoNav = chkAuto.IsChecked == true;
            cfg.AuditSelect = chkSelect.IsChecked == true;
            cfg.AuditMarker = chkMarker.IsChecked == true;
            cfg.AuditThrOpen = tglThr.IsChecked == true;
            // Must run before prevW and prevH are copied, so the size currently on screen is
            // saved.
            SnapshotPrevSize();
            cfg.AuditPrevOn = chkPrev.IsChecked == true;
            cfg.AuditPrevBottom = prevBottom;
            cfg.AuditPrevW = prevW;
            cfg.AuditPrevH = prevH;
            // Bounds are stored only in the normal state, so a maximized or minimized size is
            // never saved as the restore size.
            if (W.WindowState == WindowState.Normal)
                cfg.AuditWin = new[] { W.Left, W.Top, W.Width, W.Height };
            cfg.SaveAudit();
        }

        void ApplyThrOpen()
        {
            bool o = tglThr.IsChecked == true;
            thrCard.Visibility = o ? Visibility.Visible : Visibility.Collapsed;
            tglThr.Content = (o ? "▾" : "▸") + "  Пороги и проверки";
        }

        void OnClosed()
        {
            // Set first, so host callbacks that arrive after closing return early.
            closed = true;
            searchTimer.Stop();
            // Silent read: an invalid threshold neither blocks closing nor shows a message. In
            // that case the last valid settings are saved.
            ReadSettings(true);
            SaveCfg();
            if (ReferenceEquals(Current, this)) Current = null;
            // Tells the host the window is gone.
            host.Closed();
        }

        /// <summary>Places W from the saved bounds w, or at the bottom right with the default size; the zones window uses it too.</summary>
        internal static void Place(Window W, double[] w, double minWidth, double minHeight, double defWidth, double defHeight)
        {
            try
            {
                Rect wa = SystemParameters.WorkArea;
                W.WindowStartupLocation = WindowStartupLocation.Manual;
                // Saved bounds are accepted only if they are present, at least the minimum size,
                // have the top-left no more than 20 px outside the work area, and leave at least
                // 100 px inside it on the right and bottom. Any exception in this method is
                // swallowed.
                if (w != null && w[2] >= minWidth && w[3] >= minHeight && w[0] >= wa.Left - 20 && w[1] >= wa.Top - 20 &&
                    w[0] + 100 <= wa.Right && w[1] + 100 <= wa.Bottom)
                {
                    // Size is clamped to the work area, then the position is clamped so the window
                    // fits. For example, with a 0–1920 work area, Left 1800 and Width 1000, Left
                    // becomes max(0, min(1800, 920)) = 920.
                    W.Width = Math.Min(w[2], wa.Width); W.Height = Math.Min(w[3], wa.Height);
                    W.Left = Math.Max(wa.Left, Math.Min(w[0], wa.Right - W.Width));
                    W.Top = Math.Max(wa.Top, Math.Min(w[1], wa.Bottom - W.Height));
                }
                else
                {
                    // By default the window goes to the bottom-right corner, 24 px from the right
                    // edge and 56 px from the bottom.
                    W.Width = Math.Min(defWidth, wa.Width - 40); W.Height = Math.Min(defHeight, wa.Height - 40);
                    W.Left = wa.Right - W.Width - 24; W.Top = wa.Bottom - W.Height - 56;
                }
                // Lowers the minimum size when the chosen size is smaller, so a limit set in the
                // XAML does not enlarge the window past the work area.
                W.MinWidth = Math.Min(W.MinWidth, W.Width); W.MinHeight = Math.Min(W.MinHeight, W.Height);
            }
            catch (Exception) { }
        }

        void Donate()
        {
            try
            {
                // Opens the link through the shell. If that fails, the message box shows the link
                // so it can be copied.
                Process.Start(new ProcessStartInfo("https://donate.example/target") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(W, "Не удалось открыть браузер: " + ex.Message +
                   "\n\nhttps://donate.example/target", "Анализ площадей");
            }
        }

        /// <summary>Запуск проверки: сбор и проверка — в idle Revit через внешний обработчик.</summary>
        public void Run()
        {
            if (closed) return;
            if (busy) return;
            if (!ReadSettings(false)) return;
            // Settings are saved before the run, so they persist even if the host fails.
            SaveCfg();
            SetBusy(true);
            Status("Проверка…", 2);
            // busy stays set until Present, Fail or EndRun clears it. An exception thrown
            // synchronously by the host goes straight to Fail.
            try { host.Run(this); }
            catch (Exception ex) { Fail(ex); }
        }

        // ================= вид схемы =================
        public static string KindName(SchemeKind k)
        {
            switch (k)
            {
                case SchemeKind.Spp: return "СПП в ГНС";
                case SchemeKind.Total: return "Общая площадь";
                case SchemeKind.Apartments: return "Квартиры";
                case SchemeKind.NonResidential: return "Нежилая";
            }
            return "Прочее";
        }

        void BuildKinds()
        {
            kindsPanel.Children.Clear();
            // Scheme names come from the input's scheme list plus the schemes used by zones. Empty
            // names are dropped, and the rest are deduplicated and sorted.
            List<string> names = input.AllSchemeNames.Concat(input.Zones.Select(z => z.SchemeName))
                .Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x).ToList();
            if (names.Count == 0)
            {
                kindsPanel.Children.Add(new TextBlock { Text = "Схемы зонирования появятся после проверки.", Style = (Style)W.FindResource("Note") });
                return;
            }
            foreach (string nm in names)
            {
                var row = new Grid { Width = 520, Margin = new Thickness(0, 0, 14, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
                var lbl = new TextBlock { Text = nm, TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), ToolTip = nm };
                var cb = new ComboBox { Padding = new Thickness(8, 3, 8, 3), Foreground = Brushes.Black,
                    ToolTip = "Вид схемы: по нему выбираются проверки. «Авто» — по названию схемы" };
                // Item 0 shows what automatic classification would choose for this name, so the
                // user can see the default before overriding it.
                cb.Items.Add("Авто: " + KindName(AuditCore.Classify(nm)));
                foreach (SchemeKind k in Kinds) cb.Items.Add(KindName(k));
                // A saved override is shown as its position plus one. Any value outside the Kinds
                // range falls back to automatic.
                cb.SelectedIndex = cfg.AuditKinds.TryGetValue(nm, out int v) && v >= 0 && v < Kinds.Length ? v + 1 : 0;
                // Copied to a local so each handler keeps its own scheme name.
                string nn = nm;
                cb.SelectionChanged += (s, e) =>
                {
                    if (!ready || quiet) return;
                    int i = ((ComboBox)s).SelectedIndex;
                    // Choosing automatic removes the override. The change is used by the next
                    // Analyze and saved by the next SaveCfg.
                    if (i <= 0) cfg.AuditKinds.Remove(nn); else cfg.AuditKinds[nn] = (int)Kinds[i - 1];
                    Status("Вид схемы «" + nn + "» изменён — нажмите «Проверить».");
                };
                Grid.SetColumn(cb, 1);
                row.Children.Add(lbl);
                row.Children.Add(cb);
                kindsPanel.Children.Add(row);
            }
        }

        static void ResetCombo(ComboBox cb, string all)
        {
            cb.Items.Clear();
            cb.Items.Add(all);
            cb.SelectedIndex = 0;
        }

        static string CodeOf(object item)
        {
            string s = item as string;
            // Returns null for non-strings and for placeholders, which start with a dash.
            // Otherwise it returns the text before the first space, for example "Z02 · …" → "Z02".
            // With no space, or a space at position 0, it returns the whole string.
            if (s == null || s.StartsWith("—", StringComparison.Ordinal)) return null;
            int i = s.IndexOf(' ');
            return i <= 0 ? s : s.Substring(0, i);
        }

        void FillFilterCombos()
        {
            // Previous selections are remembered as text so they can be restored after the lists
            // are rebuilt for the new result.
            string oldCode = cbCode.SelectedItem as string, oldLevel = cbLevel.SelectedItem as string,
                oldScheme = cbScheme.SelectedItem as string;
            // quiet keeps each reset and refill from triggering Apply. Present calls Apply once
            // afterwards.
            quiet = true;
            ResetCombo(cbCode, AllCodes);
            ResetCombo(cbLevel, AllLevels);
            ResetCombo(cbScheme, AllSchemes);
            var codes = new Dictionary<string, string>();
            // The first title seen for each code is used as its caption.
            foreach (Issue it in result.Issues)
                if (!codes.ContainsKey(it.Code)) codes[it.Code] = it.Title;
            foreach (var k in codes.OrderBy(k => k.Key, StringComparer.Ordinal)) cbCode.Items.Add(k.Key + " · " + k.Value);
            // уровни — по возрастанию отметки
            var elev = input.Levels.GroupBy(l => l.Name).ToDictionary(g => g.Key, g => g.First().ElevMm);
            foreach (string nm in result.Issues.Select(i => i.LevelName).Where(x => !string.IsNullOrEmpty(x))
                .Distinct().OrderBy(x => elev.TryGetValue(x, out double e) ? e : 0).ThenBy(x => x)) cbLevel.Items.Add(nm);
            foreach (string nm in result.Issues.Select(i => i.Scheme).Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x))
                cbScheme.Items.Add(nm);
            // The code is restored by its prefix, because the caption may change between runs:
            // "Z02 · old" matches "Z02 · new". With no match, the placeholder is selected.
            cbCode.SelectedItem = cbCode.Items.Cast<string>().FirstOrDefault(x => oldCode != null && CodeOf(x) == CodeOf(oldCode)
                && CodeOf(oldCode) != null) ?? AllCodes;
            cbLevel.SelectedItem = oldLevel != null && cbLevel.Items.Contains(oldLevel) ? oldLevel : AllLevels;
            cbScheme.SelectedItem = oldScheme != null && cbScheme.Items.Contains(oldScheme) ? oldScheme : AllSchemes;
            quiet = false;
        }

        void ResetFilters()
        {
            // Changing check states in code does not raise Click, and quiet stops the combo
            // handlers, so Apply runs once at the end.
            quiet = true;
            chkSevE.IsChecked = chkSevW.IsChecked = chkSevI.IsChecked = true;
            cbCode.SelectedIndex = cbLevel.SelectedIndex = cbScheme.SelectedIndex = 0;
            tbSearch.Text = "";
            quiet = false;
            Apply();
        }

        /// <summary>
        /// Each text starts with a bullet and a space. ExportCsv removes those two characters with
        /// Substring(2).
        /// </summary>
        static string SevText(Sev s) => s == Sev.Error ? "● Ошибка" : (s == Sev.Warn ? "● Предупр." : "● Сведение");
        static string SevKey(Sev s) => s == Sev.Error ? "error" : (s == Sev.Warn ? "warning" : "info");

        string ElemText(Issue i)
        {
            string nm = string.IsNullOrWhiteSpace(i.ElemName) ? "" : i.ElemName.Trim();
            // Shows "name · id N", "id N" when there is no name, or the name alone when the id is
            // not positive. It can be empty.
            return i.ElemId > 0 ? (nm.Length > 0 ? nm + " · " : "") + "id " + i.ElemId.ToString(CultureInfo.InvariantCulture) : nm;
        }

        bool Passes(Issue i, string code, string level, string scheme, string q)
        {
            // A severity passes only while its toggle is checked.
            if (i.Severity == Sev.Error && chkSevE.IsChecked != true) return false;
            if (i.Severity == Sev.Warn && chkSevW.IsChecked != true) return false;
            if (i.Severity == Sev.Info && chkSevI.IsChecked != true) return false;
            // A null code, level or scheme means no filter on that field.
            if (code != null && i.Code != code) return false;
            if (level != null && i.LevelName != level) return false;
            if (scheme != null && i.Scheme != scheme) return false;
            if (q.Length == 0) return true;
            // The search is a case-insensitive substring match over the joined code, title,
            // element, text, corpus, level and scheme.
            string hay = i.Code + " " + i.Title + " " + ElemText(i) + " " + i.Text + " " + i.Corpus + " " + i.LevelName + " " + i.Scheme;
            return hay.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        void Apply()
        {
            string code = CodeOf(cbCode.SelectedItem), level = cbLevel.SelectedItem as string, scheme = cbScheme.SelectedItem as string;
            if (level == AllLevels) level = null;
            if (scheme == AllSchemes) scheme = null;
            string q = (tbSearch.Text ?? "").Trim();
            // Keyed by level id, so duplicate level ids in the input make ToDictionary throw.
            var elev = input.Levels.ToDictionary(l => l.Id, l => l.ElevMm);
            // Sorted by descending numeric Severity, then by code (ordinal), then by level
            // elevation (unknown levels count as 0), then by element name ignoring case.
            shown = result.Issues.Where(i => Passes(i, code, level, scheme, q)).OrderByDescending(i => (int)i.Severity)
                .ThenBy(i => i.Code, StringComparer.Ordinal).ThenBy(i => elev.TryGetValue(i.LevelId, out double e) ? e : 0)
                .ThenBy(i => i.ElemName, StringComparer.OrdinalIgnoreCase).ToList();
            var dt = new DataTable("i");
            foreach (string c in new[] { "code", "sevText", "sev", "title", "level", "scheme", "corpus", "elem", "text" })
                dt.Columns.Add(c, typeof(string));
            // idx is the row's position in shown, which Selected uses to find the issue.
            dt.Columns.Add("idx", typeof(int));
            for (int n = 0; n < shown.Count; n++)
            {
                Issue i = shown[n];
                dt.Rows.Add(i.Code, SevText(i.Severity), SevKey(i.Severity), i.Title, i.LevelName, i.Scheme, i.Corpus,
                    ElemText(i), i.Text, n);
            }
            // Rebinding can raise SelectionChanged. quiet stops OnSelect, and UpdatePreview then
            // clears the preview because nothing is selected.
            quiet = true;
            issuesGrid.ItemsSource = dt.DefaultView;
            issuesGrid.SelectedIndex = -1;
            quiet = false;
            UpdatePreview();
            tabIssues.Header = "Замечания (" + shown.Count + ")";
            // With no issues, zero zones and rooms means nothing has been checked yet; otherwise
            // the check found nothing.
            countLbl.Text = result.Issues.Count == 0 ? (result.ZonesTotal + result.RoomsTotal == 0 ? "Нажмите «Проверить»." : "Замечаний нет.")
                : "Показано " + shown.Count + " из " + result.Issues.Count;
        }

        void ShowEmpty()
        {
            statErr.Text = statWarn.Text = statInfo.Text = statZones.Text = statRooms.Text = "—";
            countLbl.Text = "Нажмите «Проверить».";
            notesBox.Text = "";
        }

        void FillSummary()
        {
            // Rows are ordered by the elevation of their level name (unknown names count as 0),
            // then by scheme and corpus.
            var elev = input.Levels.GroupBy(l => l.Name).ToDictionary(g => g.Key, g => g.First().ElevMm);
            var dt = new DataTable("s");
            foreach (string c in new[] { "level", "scheme", "kind", "corpus", "zones", "zarea", "rooms", "rarea", "share" })
                dt.Columns.Add(c, typeof(string));
            foreach (SummaryRow r in result.Summary.OrderBy(x => elev.TryGetValue(x.LevelName, out double e) ? e : 0)
                .ThenBy(x => x.Scheme).ThenBy(x => x.Corpus))
            {
                // A share that is not a finite number shows as a dash. Otherwise it is a
                // percentage with one decimal, for example 0.9234 → "92,3 %".
                double sh = r.Share;
                dt.Rows.Add(r.LevelName, r.Scheme, KindName(r.Kind), r.Corpus, r.Zones.ToString(CultureInfo.InvariantCulture),
                    A2(r.ZoneArea), r.Rooms.ToString(CultureInfo.InvariantCulture), A2(r.RoomsArea),
                    double.IsNaN(sh) || double.IsInfinity(sh) ? "—" : (sh * 100).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " %");
            }
            summaryGrid.ItemsSource = dt.DefaultView;
            tabSummary.Header = "Сводка (" + result.Summary.Count + ")";
        }

        /// <summary>
        /// Two decimals with a comma separator, for example 12.5 → "12,50".
        /// </summary>
        static string A2(double v) => v.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

        void FillNotes()
        {
            // Collection notes come first, then the checker's notes. Blank entries are dropped,
            // and each note gets a bullet and a blank line between notes.
            List<string> all = collectNotes.Concat(result.Notes).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            notesBox.Text = all.Count == 0 ? "Всё, что требуется, удалось собрать и проверить." : string.Join("\n\n", all.Select(x => "•  " + x));
            tabNotes.Header = "Не проверено (" + all.Count + ")";
        }

        // ================= выборка и переходы =================
        static bool OverRow(DependencyObject d)
        {
            // Walks up from the clicked element. Visual and Visual3D parents come from the visual
            // tree, and other elements, such as text runs, from the logical tree. Reaching a row
            // returns true; reaching a column header returns false.
            while (d != null)
            {
                if (d is DataGridRow) return true;
                if (d is DataGridColumnHeader) return false;
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        List<Issue> Selected()
        {
            var res = new List<Issue>();
            // Follows the grid's order of SelectedItems. A row whose idx is outside shown is
            // skipped.
            foreach (object o in issuesGrid.SelectedItems)
                if (o is DataRowView drv)
                {
                    int i = (int)drv["idx"];
                    if (i >= 0 && i < shown.Count) res.Add(shown[i]);
                }
            return res;
        }

        void OnSelect()
        {
            // Ignored during changes made in code. Auto navigation happens only when exactly one
            // row is selected.
            if (quiet || !ready) return;
            UpdatePreview();
            if (chkAuto.IsChecked == true && issuesGrid.SelectedItems.Count == 1) Go();
        }

        /// <summary>Идентификаторы элемента и элементов, связанных с замечанием.</summary>
        static IEnumerable<long> IdsOf(Issue i)
        {
            // Non-positive ids are skipped. The same id may appear twice, so callers apply
            // Distinct.
            if (i.ElemId > 0) yield return i.ElemId;
            foreach (long r in i.Related) if (r > 0) yield return r;
        }

        /// <summary>Прямоугольник в координатах проекта: окрестность точки замечания или контур с отступом.</summary>
        bool Rect(Issue it, out double x0, out double y0, out double x1, out double y1, out double[] marker)
        {
            // Starts from an inverted box, so minX > maxX means no point has been added yet.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            marker = null;
            void add(double x, double y)
            {
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            void box(List<Ring> ls)
            {
                foreach (Ring r in ls ?? new List<Ring>())
                    for (int k = 0; k + 1 < r.Xy.Length; k += 2) add(r.Xy[k], r.Xy[k + 1]);
            }
            if (it.HasPoint)
            {
                // With a point, the area is a 5000 mm square centered on it. The marker, if
                // enabled, is the point with a size of 700.
                add(it.X - 2500, it.Y - 2500); add(it.X + 2500, it.Y + 2500);
                marker = chkMarker.IsChecked == true ? new[] { it.X, it.Y, 700 } : null;
            }
            else
            {
                // Without a point, the zone's outline is used first, then the room's outline. For
                // a placed room with no outline, a 6000 mm square around its center is used.
                if (zones.TryGetValue(it.ElemId, out AZone zz)) box(zz.Loops);
                else if (rooms.TryGetValue(it.ElemId, out ARoom rr))
                {
                    box(rr.Loops);
                    if (minX > maxX && rr.Placed) { add(rr.CenterX - 3000, rr.CenterY - 3000); add(rr.CenterX + 3000, rr.CenterY + 3000); }
                }
                if (minX > maxX)
                {
                    // If still empty, all zones on the issue's level are used, limited to its
                    // scheme when one is set; after that, all rooms on the level.
                    foreach (AZone q in input.Zones.Where(q => q.LevelId == it.LevelId &&
                        (it.Scheme.Length == 0 || q.SchemeName == it.Scheme))) box(q.Loops);
                }
                if (minX > maxX)
                {
                    foreach (ARoom q in input.Rooms.Where(q => q.LevelId == it.LevelId)) box(q.Loops);
                }
                if (minX <= maxX)   // отступ по периметру
                {
                    // Pads by 12% of the larger side, but at least 500 mm. For example, a
                    // 10000×4000 box gets 1200 mm on every side.
                    double p = Math.Max(Math.Max(maxX - minX, maxY - minY) * 0.12, 500);
                    minX -= p; minY -= p; maxX += p; maxY += p;
                }
            }
            x0 = minX; y0 = minY; x1 = maxX; y1 = maxY;
            // False means nothing could be located, and ShowIssue reports that instead of
            // navigating.
            return minX <= maxX;
        }

        public void Go()
        {
            List<Issue> sel = Selected();
            if (sel.Count == 0) { Status("Выберите замечание в таблице."); return; }
            // Only the first selected issue is shown.
            ShowIssue(sel[0]);
        }

        /// <summary>Показывает замечание в модели: показ границ и выборку выполняет внешний обработчик.</summary>
        public void ShowIssue(Issue it)
        {
            if (!Rect(it, out double x0, out double y0, out double x1, out double y1, out double[] marker))
            {
                Status("У замечания нет места на плане и контура элемента — показать нечего."); return;
            }
            // Element ids are passed for selection only when the select option is checked. The
            // host does the zooming and selection.
            List<long> ids = chkSelect.IsChecked == true ? IdsOf(it).Distinct().ToList() : new List<long>();
            host.Show(this, it, x0, y0, x1, y1, ids, marker,
                "Показано: " + it.Code + " — " + (string.IsNullOrWhiteSpace(it.ElemName) ? it.Title : it.ElemName.Trim()) +
                " (" + it.LevelName + ")");
        }

        void SelectInModel()
        {
            List<Issue> sel = Selected();
            if (sel.Count == 0) { Status("Выберите замечания в таблице."); return; }
            // Combines the deduplicated element and related ids of all selected issues.
            List<long> ids = sel.SelectMany(IdsOf).Distinct().ToList();
            if (ids.Count == 0) { Status("У выбранных замечаний нет элементов модели."); return; }
            host.SelectIds(this, ids);
        }

        // ================= схема места и карточка =================
        void SnapshotPrevSize()
        {
            // Reads the current size of the layout that is actually on screen. Values under 50 are
            // skipped, such as a panel that has not been measured yet.
            if (!layoutOn || prevPanel.Visibility != Visibility.Visible) return;
            double cur = layoutBottom ? prevPanel.ActualHeight : prevPanel.ActualWidth;
            if (cur < 50) return;
            if (layoutBottom) prevH = cur; else prevW = cur;
        }

        void ApplyPrevLayout()
        {
            SnapshotPrevSize();
            bool on = chkPrev.IsChecked == true;
            ColumnDefinitionCollection cols = mainGrid.ColumnDefinitions;
            RowDefinitionCollection rows = mainGrid.RowDefinitions;
            // Every main row and column is first reset to zero, and only the cells for the chosen
            // layout are given sizes again. mainGrid needs three columns and three rows.
            foreach (ColumnDefinition c in cols) { c.Width = new GridLength(0); c.MinWidth = 0; }
            foreach (RowDefinition r in rows) { r.Height = new GridLength(0); r.MinHeight = 0; }
            cols[0].Width = new GridLength(1, GridUnitType.Star);
            rows[0].Height = new GridLength(1, GridUnitType.Star);
            prevPanel.Visibility = splitter.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            layoutOn = on;
            layoutBottom = prevBottom;
            if (issuesGrid.Columns.Count > 0)
                issuesGrid.Columns[issuesGrid.Columns.Count - 1].Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            if (!on) return;
            Grid pb = prevBody;
            foreach (ColumnDefinition c in pb.ColumnDefinitions) c.Width = new GridLength(0);
            foreach (RowDefinition r in pb.RowDefinitions) r.Height = new GridLength(0);
            if (!prevBottom)
            {
                // Side layout: the table takes the rest with a minimum of 340, a 6 px splitter,
                // and a preview at least 260 wide. Inside the preview, the view sits above the
                // card in a 5:3 ratio.
                cols[0].MinWidth = 340;
                cols[1].Width = new GridLength(6);
                cols[2].Width = new GridLength(Math.Max(260, prevW));
                cols[2].MinWidth = 260;
                Grid.SetRow(prevPanel, 0); Grid.SetColumn(prevPanel, 2);
                Grid.SetRow(splitter, 0); Grid.SetColumn(splitter, 1);
                splitter.ResizeDirection = GridResizeDirection.Columns;
                pb.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                pb.RowDefinitions[0].Height = new GridLength(5, GridUnitType.Star);
                pb.RowDefinitions[1].Height = new GridLength(3, GridUnitType.Star);
                Grid.SetRow(cardBlock, 1); Grid.SetColumn(cardBlock, 0);
                viewBlock.Margin = new Thickness(0, 0, 0, 8);
            }
            else
            {
                // Bottom layout: the table keeps at least 140, a 6 px splitter, and a preview at
                // least 170 high. Inside the preview, the view and the card sit side by side in a
                // 3:2 ratio.
                rows[0].MinHeight = 140;
                rows[1].Height = new GridLength(6);
                rows[2].Height = new GridLength(Math.Max(170, prevH));
                rows[2].MinHeight = 170;
                Grid.SetRow(prevPanel, 2); Grid.SetColumn(prevPanel, 0);
                Grid.SetRow(splitter, 1); Grid.SetColumn(splitter, 0);
                splitter.ResizeDirection = GridResizeDirection.Rows;
                pb.ColumnDefinitions[0].Width = new GridLength(3, GridUnitType.Star);
                pb.ColumnDefinitions[1].Width = new GridLength(2, GridUnitType.Star);
                pb.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                Grid.SetRow(cardBlock, 0); Grid.SetColumn(cardBlock, 1);
                viewBlock.Margin = new Thickness(0, 0, 10, 0);
            }
        }

        void ShowPreviewEmpty()
        {
            // Also clears the remembered issue, so PreviewIssue returns null.
            previewIssue = null;
            previewCount = 0;
            Canvas.SetScene(new PreviewScene { Message = "Выберите замечание в таблице: здесь появятся схема места и карточка." });
            prevLegend.Children.Clear();
            prevCaption.Text = "";
            cardPanel.Children.Clear();
            cardPanel.Children.Add(new TextBlock { Text = "Выберите замечание в таблице.", Style = (Style)W.FindResource("Note") });
        }

        void UpdatePreview()
        {
            try
            {
                List<Issue> sel = Selected();
                if (sel.Count == 0) { ShowPreviewEmpty(); return; }
                // While the preview is hidden, only the selection is remembered. The scene is
                // built when the preview is turned on again, because chkPrev's Click calls
                // UpdatePreview.
                if (chkPrev.IsChecked != true) { previewIssue = sel[0]; previewCount = sel.Count; return; }
                ShowPreview(sel[0], sel.Count);
            }
            catch (Exception ex) { Status("Превью недоступно: " + ex.Message); }
        }

        void ShowPreview(Issue it, int selCount)
        {
            previewIssue = it;
            previewCount = selCount;
            // Builds the scene from the whole input, so the canvas can also show neighbouring
            // elements.
            PreviewScene sc = PreviewScene.Build(input, it);
            Canvas.SetScene(sc);
            BuildLegend(sc);
            BuildCard(it, selCount);
            UpdateCaption();
        }

        void UpdateCaption()
        {
            if (previewIssue == null) { prevCaption.Text = ""; return; }
            Issue it = previewIssue;
            string val = "";
            // Value and limit appear only when they are finite numbers.
            if (!double.IsNaN(it.Value) && !double.IsInfinity(it.Value)) val += "  ·  значение " + Fmt(it.Value);
            if (!double.IsNaN(it.Limit) && !double.IsInfinity(it.Limit)) val += "  ·  предел " + Fmt(it.Limit);
            prevCaption.Text = "Масштаб " + Canvas.ScaleText + (Canvas.IsAll ? " (весь уровень)" : "") + val +
                "\nколесо — масштаб, перетаскивание — сдвиг, двойной щелчок — к месту";
        }

        void BuildLegend(PreviewScene sc)
        {
            prevLegend.Children.Clear();
            if (sc == null) return;
            foreach (PLegend e in sc.Legend)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 2) };
                FrameworkElement sw;
                var brush = new SolidColorBrush(e.C);
                if (e.IsLine) sw = new Border { Width = 16, Height = 4, Background = brush, VerticalAlignment = VerticalAlignment.Center };
                else if (e.IsRing) sw = new Ellipse { Width = 12, Height = 12, Stroke = brush, StrokeThickness = 2.5 };
                else
                {
                    // Area swatches use a translucent fill (alpha 70 of 255) with an optional
                    // dashed outline.
                    sw = new Rectangle { Width = 14, Height = 10, Stroke = brush, StrokeThickness = 1.5,
                        Fill = new SolidColorBrush(Color.FromArgb(70, e.C.R, e.C.G, e.C.B)) };
                    if (e.Dashed) ((Rectangle)sw).StrokeDashArray = new DoubleCollection { 2, 1.5 };
                }
                sw.Margin = new Thickness(0, 0, 5, 0);
                item.Children.Add(sw);
                item.Children.Add(new TextBlock { Text = e.Text, Style = (Style)W.FindResource("Note"), FontSize = 11 });
                prevLegend.Children.Add(item);
            }
        }

        TextBlock CardLine(string label, string value)
        {
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2), FontSize = 13 };
            // The label uses the Muted brush from the window resources, and the value uses the
            // default color.
            tb.Inlines.Add(new Run(label + ": ") { Foreground = (Brush)W.FindResource("Muted") });
            tb.Inlines.Add(new Run(value));
            return tb;
        }

        void BuildCard(Issue it, int selCount)
        {
            cardPanel.Children.Clear();
            var sev = new SolidColorBrush(it.Severity == Sev.Error ? Color.FromRgb(255, 143, 122)
                : (it.Severity == Sev.Warn ? Color.FromRgb(243, 197, 83) : Color.FromRgb(143, 184, 232)));
            cardPanel.Children.Add(new TextBlock { Text = it.Code + "  " + SevText(it.Severity), Foreground = sev,
                FontWeight = FontWeights.SemiBold, FontSize = 13 });
            cardPanel.Children.Add(new TextBlock { Text = it.Title, FontSize = 15, FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) });
            cardPanel.Children.Add(new TextBlock { Text = it.Text, TextWrapping = TextWrapping.Wrap, FontSize = 13,
                Margin = new Thickness(0, 0, 0, 8) });
            // The element is a zone or a room if found in the indexes; otherwise the IsRoom flag
            // decides, and with neither the kind is left empty.
            string kind = zones.ContainsKey(it.ElemId) ? "зона" : (rooms.ContainsKey(it.ElemId) ? "помещение" : (it.IsRoom ? "помещение" : ""));
            string num = zones.TryGetValue(it.ElemId, out AZone zz) ? zz.Number : (rooms.TryGetValue(it.ElemId, out ARoom rr) ? rr.Number : "");
            string nm = string.IsNullOrWhiteSpace(it.ElemName) ? "—" : it.ElemName.Trim();
            string el = nm + (string.IsNullOrWhiteSpace(num) ? "" : " · № " + num.Trim())
                + (it.ElemId > 0 ? " · Id " + it.ElemId.ToString(CultureInfo.InvariantCulture) : "") + (kind.Length > 0 ? " (" + kind + ")" : "");
            // When there is neither an id nor a name, the card says the issue concerns the scheme
            // and level as a whole.
            cardPanel.Children.Add(CardLine("Элемент", it.ElemId > 0 || nm != "—" ? el : "нет (замечание по схеме и уровню)"));
            cardPanel.Children.Add(CardLine("Уровень", string.IsNullOrEmpty(it.LevelName) ? "—" : it.LevelName));
            cardPanel.Children.Add(CardLine("Схема · корпус", (string.IsNullOrEmpty(it.Scheme) ? "—" : it.Scheme) + " · "
                + (string.IsNullOrEmpty(it.Corpus) ? "—" : it.Corpus)));
            bool hv = !double.IsNaN(it.Value) && !double.IsInfinity(it.Value), hl = !double.IsNaN(it.Limit) && !double.IsInfinity(it.Limit);
            if (hv || hl) cardPanel.Children.Add(CardLine("Значение / предел", (hv ? Fmt(it.Value) : "—") + " / " + (hl ? Fmt(it.Limit) : "—")));
            cardPanel.Children.Add(CardLine("Место", (it.HasPoint ? "X " + Fmt(it.X) + ", Y " + Fmt(it.Y) + " мм" : "не задано")
                + (it.Related.Count > 0 ? "  ·  связанных элементов: " + it.Related.Count.ToString(CultureInfo.InvariantCulture) : "")));
            // With several issues selected, the card notes that only the first is shown.
            if (selCount > 1)
                cardPanel.Children.Add(new TextBlock { Text = "Выбрано замечаний: " + selCount + " — показано первое.",
                    Style = (Style)W.FindResource("Note"), Margin = new Thickness(0, 2, 0, 0) });
            // «что нужно сделать» — отдельной выделенной плашкой снизу
            var adv = new StackPanel();
            adv.Children.Add(new TextBlock { Text = "КАК ИСПРАВИТЬ", Style = (Style)W.FindResource("H"), Margin = new Thickness(0, 0, 0, 3) });
            // The advice text is looked up by check code.
            adv.Children.Add(new TextBlock { Text = IssueAdvice.For(it.Code), TextWrapping = TextWrapping.Wrap, FontSize = 13 });
            cardPanel.Children.Add(new Border
            {
                Child = adv, Margin = new Thickness(0, 8, 0, 4), Padding = new Thickness(10, 7, 10, 8),
                Background = (Brush)W.FindResource("Bg3"), BorderBrush = (Brush)W.FindResource("Accent"),
                BorderThickness = new Thickness(3, 0, 0, 0)
            });
        }

        // ================= CSV =================
        /// <summary>Экранирует отдельное CSV-поле: нейтрализует формульные лидеры, при необходимости обрамляет
        /// кавычками и удваивает внутренние кавычки. Разделитель фиксирован — «;».</summary>
        static string Q(string s)
        {
            s = s ?? "";
            // Leading spaces, tabs and non-breaking spaces are skipped when testing for a formula
            // leader, but the quote is added before the untrimmed text: "=SUM" becomes "'=SUM".
            string t = s.TrimStart(' ', '\t', '\u00A0');
            if (t.Length > 0 && (t[0] == '=' || t[0] == '+' || t[0] == '-' || t[0] == '@')) s = "'" + s;
            // Fields containing a semicolon, quote or line break are quoted with inner quotes
            // doubled: a;b becomes "a;b", and say "x" becomes "say ""x""".
            return s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Empty for values that are not finite numbers; otherwise up to three decimals with a
        /// comma separator.
        /// </summary>
        static string N(double v) => (!double.IsNaN(v) && !double.IsInfinity(v))
            ? v.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',') : "";

        /// <summary>Сохраняет показанные (отфильтрованные) замечания в CSV с разделителем «;» (UTF-8 с BOM).</summary>
        public int ExportCsv(string path)
        {
            var sb = new StringBuilder();
            sb.Append("Код;Важность;Название;Уровень;Схема;Корпус;Элемент;Id;Помещение;Текст;Значение;Предел;X, мм;Y, мм;Связанные Id\r\n");
            // Exports exactly the shown list, so the current filters and sort order apply. Numeric
            // ids, the room flag and numbers contain no separators and skip Q.
            foreach (Issue it in shown)
                sb.Append(string.Join(";", new[]
                {
                    Q(it.Code), Q(SevText(it.Severity).Substring(2)), Q(it.Title), Q(it.LevelName), Q(it.Scheme), Q(it.Corpus),
                    Q((it.ElemName ?? "").Trim()), it.ElemId > 0 ? it.ElemId.ToString(CultureInfo.InvariantCulture) : "", it.IsRoom ? "да" : "",
                    Q(it.Text), N(it.Value), N(it.Limit), it.HasPoint ? N(it.X) : "", it.HasPoint ? N(it.Y) : "",
                    Q(string.Join(",", it.Related.Select(r => r.ToString(CultureInfo.InvariantCulture))))
                }) + "\r\n");
            // Writes with a byte-order mark. Any I/O exception reaches the caller, and
            // ExportCsvDialog catches it.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return shown.Count;
        }

        void ExportCsvDialog()
        {
            if (shown.Count == 0) { Status("Нечего сохранять: список замечаний пуст."); return; }
            // The suggested name is built from the document title and today's date, and every
            // character invalid in a file name is replaced with '_'.
            string name = "Анализ площадей " + input.DocTitle + " " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            var sfd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = name + ".csv", DefaultExt = ".csv", OverwritePrompt = true };
            if (sfd.ShowDialog(W) != true) return;
            try { Status("Сохранено замечаний: " + ExportCsv(sfd.FileName) + " — " + sfd.FileName); }
            catch (Exception ex) { MessageBox.Show(W, "Не удалось сохранить файл:\n" + ex.Message, "Анализ площадей"); }
        }
    }
}
