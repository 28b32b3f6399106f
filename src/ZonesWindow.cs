/*
 * Drives the non-modal boundary-check panel. The panel loads its layout from an embedded XAML
 * resource, fills the controls from the loaded Config and lists scheme-level pairs as checkboxes.
 * Run validates the thresholds and calls the host. Analyze receives collected plans, runs
 * ZoneCheck, updates the counters and rebuilds the tree through Fill. Selecting or double-clicking
 * a row calls Go, which computes a view box and passes it to the host. On closing, the control
 * states are copied into the config and saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;

namespace XmlAgrZones;

/// <summary>Окно «Зоны и помещения»: немодальная панель — пары «схема × уровень», пороги, счётчики и список
///  проблем по планам и элементам с переходом на план. Модель не изменяется.</summary>
public class ZonesWindow
{
    /// <summary>
    /// OnClosed clears this only while it still refers to this window.
    /// </summary>
    public static ZonesWindow Current = null;
    public readonly Window W;

    /// <summary>Строка списка: план и элемент; P — проблема (null — строка самого элемента).</summary>
    class Row { public PlanIn Plan; public AreaIn Area; public Problem P; }

    readonly IZonesHost host;
    readonly Config cfg;
    /// <summary>
    /// Handlers test ready so they act only after the constructor finishes. closed makes every
    /// later public call return without touching the window.
    /// </summary>
    bool ready, closed;
    /// <summary>
    /// Remembers each pair's checkbox state by Key across SetScopes calls.
    /// </summary>
    readonly Dictionary<string, bool> ticks = new();
    List<PlanIn> plans = new();
    List<Problem> problems = new();

    readonly StackPanel scopesPanel;
    readonly TextBox tbShort, tbGap, tbClose, tbAngle;
    readonly CheckBox chkOnlyBad, chkAuto, chkSelect, chkMarker;
    readonly ComboBox cbFilter;
    readonly TextBlock statZones, statRooms, statusLbl;
    readonly ProgressBar progress;
    readonly TreeView tree;

    /// <summary>
    /// Looks up a named element in the loaded window. The cast throws if the XAML holds a different
    /// type under that name.
    /// </summary>
    T F<T>(string name) where T : class => (T)W.FindName(name);

    public ZonesWindow(IZonesHost host, List<SchemeLevel> scopes, IntPtr owner)
    {
        this.host = host;
        cfg = Config.Load();
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("XmlAgrZones.ZonesWindow.xaml"))
            W = (Window)XamlReader.Load(s);
        scopesPanel = F<StackPanel>("scopesPanel");
        tbShort = F<TextBox>("tbShort"); tbGap = F<TextBox>("tbGap"); tbClose = F<TextBox>("tbClose"); tbAngle = F<TextBox>("tbAngle");
        chkOnlyBad = F<CheckBox>("chkOnlyBad"); chkAuto = F<CheckBox>("chkAuto");
        chkSelect = F<CheckBox>("chkSelect"); chkMarker = F<CheckBox>("chkMarker");
        cbFilter = F<ComboBox>("cbFilter");
        statZones = F<TextBlock>("statZones"); statRooms = F<TextBlock>("statRooms"); statusLbl = F<TextBlock>("statusLbl");
        progress = F<ProgressBar>("progress");
        tree = F<TreeView>("tree");
        Audit.AuditWindow.Place(W, cfg.Win, 400, 300, W.Width, W.Height);
        // If the icon fails to load, the window keeps its default icon.
        try { W.Icon = Res.Png("icon.png", 32); } catch (Exception) { }

        tbShort.Text = Fmt(cfg.ShortMm); tbGap.Text = Fmt(cfg.GapMm);
        tbClose.Text = Fmt(cfg.CloseMm); tbAngle.Text = Fmt(cfg.AngleDeg);
        chkOnlyBad.IsChecked = cfg.OnlyBad;
        cbFilter.SelectedIndex = cfg.IfcFilter;
        chkAuto.IsChecked = cfg.AutoNav;
        chkSelect.IsChecked = cfg.Select;
        chkMarker.IsChecked = cfg.Marker;
        SetScopes(scopes);
        Fill();

        F<Button>("btnRun").Click += (s, e) => Run();
        F<Button>("btnGo").Click += (s, e) => Go();
        chkOnlyBad.Click += (s, e) => Fill();
        cbFilter.SelectionChanged += (s, e) => { if (ready) Fill(); };
        // With auto-navigation on, merely selecting a row shows it.
        tree.SelectedItemChanged += (s, e) => { if (ready && chkAuto.IsChecked == true) Go(); };
        tree.MouseDoubleClick += (s, e) => Go();
        W.Closed += (s, e) => OnClosed();
        // The owner handle keeps the window above Revit without making it modal.
        if (owner != IntPtr.Zero) new WindowInteropHelper(W).Owner = owner;
        ready = true;
    }

    public void Show()
    {
        W.Show();
        Run();
    }

    /// <summary>Прокачка очереди WPF: окно перерисовывается, пока контекст Revit API держит поток.</summary>
    public static void DoEvents()
    {
        // Invoking an empty action at Background priority returns only after pending
        // higher-priority work, such as layout and rendering, has run.
        try { Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { })); }
        catch (Exception) { }
    }

    /// <summary>
    /// Formats with up to three decimals and a comma, matching the input format that ReadSettings
    /// accepts.
    /// </summary>
    static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
    static string Key(SchemeLevel s) => s.Kind + ":" + s.SchemeId + ":" + s.LevelId;

    /// <summary>Новый список пар; галка каждой пары сохраняется по (Kind, SchemeId, LevelId), новые — отмечены.</summary>
    public void SetScopes(List<SchemeLevel> scopes)
    {
        if (closed) return;
        // States are saved before the checkboxes are cleared, so rebuilding the list keeps the
        // user's choices.
        foreach (CheckBox c in scopesPanel.Children.OfType<CheckBox>()) ticks[Key((SchemeLevel)c.Tag)] = c.IsChecked == true;
        scopesPanel.Children.Clear();
        foreach (var sl in scopes)
            scopesPanel.Children.Add(new CheckBox { Content = sl.Scheme + " · " + sl.Level, Tag = sl, Margin = new Thickness(0, 0, 0, 2),
                IsChecked = !ticks.TryGetValue(Key(sl), out bool t) || t });
        if (scopes.Count == 0) scopesPanel.Children.Add(new TextBlock { Text = "В проекте нет зон, помещений и линий схем зонирования." });
    }

    public List<SchemeLevel> Chosen() =>
        scopesPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (SchemeLevel)c.Tag).ToList();

    public void Status(string text, double pct = -1)
    {
        if (closed) return;
        statusLbl.Text = text;
        // A negative pct resets the bar to 0.
        progress.Value = pct < 0 ? 0 : pct;
    }

    public void Fail(Exception ex)
    {
        if (closed) return;
        Status("Ошибка проверки: " + ex.Message);
        // The message shows the full exception text, including the stack trace.
        MessageBox.Show(W, "Ошибка проверки:\n" + ex, "Зоны и помещения");
    }

    /// <summary>Пороги из полей: каждое — положительное число, иначе проверка не начинается.</summary>
    bool ReadSettings(bool silent)
    {
        var vals = new List<double>();
        foreach (var (box, label) in new[] { (tbShort, "Короткая линия, мм"), (tbGap, "До стены, мм"), (tbClose, "Разрыв контура, мм"), (tbAngle, "Острый угол, °") })
        {
            // Both comma and dot are accepted, so "12,5" reads as 12.5. NaN is rejected by the !(v
            // > 0) test.
            if (!double.TryParse((box.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                || !(v > 0) || double.IsInfinity(v))
            {
                if (!silent)
                {
                    box.Focus();
                    MessageBox.Show(W, "Порог «" + label + "» — положительное число.", "Зоны и помещения");
                }
                // The first bad field stops the loop, and the config keeps its previous values.
                return false;
            }
            vals.Add(v);
        }
        // The config changes only when all four values are valid.
        cfg.ShortMm = vals[0]; cfg.GapMm = vals[1]; cfg.CloseMm = vals[2]; cfg.AngleDeg = vals[3];
        return true;
    }

    /// <summary>«Проверить»: сбор и проверка — в контексте Revit API через хост.</summary>
    public void Run()
    {
        if (closed || !ReadSettings(false)) return;
        Status("Проверка…", 2);
        try { host.Run(this); }
        catch (Exception ex) { Fail(ex); }
    }

    public void Analyze(List<PlanIn> plans, string title)
    {
        if (closed) return;
        try
        {
            Status("Проверка границ…", 60);
            // Pumping once lets the status show before the check holds the thread.
            DoEvents();
            this.plans = plans;
            problems = ZoneCheck.Run(plans, cfg.ToSettings());
            // Areas with at least one problem. Line problems with no area do not count.
            var bad = new HashSet<AreaIn>(problems.Where(p => p.Area != null).Select(p => p.Area));
            // Every plan kind other than rooms counts as zones.
            var zones = plans.Where(p => p.Kind != "rooms").SelectMany(p => p.Areas).ToList();
            var rooms = plans.Where(p => p.Kind == "rooms").SelectMany(p => p.Areas).ToList();
            statZones.Text = zones.Count(bad.Contains) + " из " + zones.Count;
            statRooms.Text = rooms.Count(bad.Contains) + " из " + rooms.Count;
            Fill();
            Status("Проверено: " + title + " — планов " + plans.Count + ", проблем " + problems.Count + ". Модель не изменялась. " +
                DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture), 100);
        }
        catch (Exception ex) { Fail(ex); }
    }

    static string Elem(PlanIn plan, AreaIn a) => a == null ? "линия границы" :
        (plan.Kind == "rooms" ? "Помещение " : "Зона ") + (a.Number + " " + a.Name).Trim();

    static TreeViewItem Node(string text, Row row, bool open = false) => new TreeViewItem { Header = text, Tag = row, IsExpanded = open };

    /// <summary>Список по планам и элементам; IfcFilter: 0 — зоны и помещения, 1 — зоны, 2 — помещения.</summary>
    void Fill()
    {
        tree.Items.Clear();
        int f = cbFilter.SelectedIndex;
        bool only = chkOnlyBad.IsChecked == true;
        foreach (var plan in plans)
        {
            bool rooms = plan.Kind == "rooms";
            // Filter index 1 shows only zones and index 2 only rooms.
            if ((f == 1 && rooms) || (f == 2 && !rooms)) continue;
            var pn = Node(plan.Scheme + " · " + plan.Level, null, true);
            var mine = problems.Where(p => p.Plan == plan).ToList();
            foreach (var a in plan.Areas)
            {
                var ps = mine.Where(p => p.Area == a).ToList();
                if (only && ps.Count == 0) continue;
                // Elements with problems start expanded.
                var an = Node(Elem(plan, a) + (ps.Count == 0 ? " — без проблем" : " — проблем: " + ps.Count), new Row { Plan = plan, Area = a }, ps.Count > 0);
                foreach (var p in ps) an.Items.Add(Node(p.Kind + ": " + p.Text, new Row { Plan = plan, Area = a, P = p }));
                pn.Items.Add(an);
            }
            var free = mine.Where(p => p.Area == null).ToList();
            if (free.Count > 0)
            {
                var ln = Node("Линии границ вне контуров — проблем: " + free.Count, null, true);
                foreach (var p in free) ln.Items.Add(Node(p.Kind + ": " + p.Text, new Row { Plan = plan, P = p }));
                pn.Items.Add(ln);
            }
            if (pn.Items.Count > 0) tree.Items.Add(pn);
        }
        if (tree.Items.Count == 0) tree.Items.Add(Node(plans.Count == 0 ? "Нажмите «Проверить»." : "Проблем нет.", null));
    }

    /// <summary>Переход к выбранной строке: квадрат 5000 мм вокруг места проблемы, для элемента — его контур с отступом.</summary>
    public void Go()
    {
        // Plan headers and the group of lines outside contours carry no Row, so they have nothing
        // to show.
        if (!((tree.SelectedItem as TreeViewItem)?.Tag is Row r)) { Status("Выберите проблему или элемент в списке."); return; }
        double x0, y0, x1, y1;
        double[] marker = null;
        if (r.P != null && r.P.Pt != null)
        {
            // A 5000 mm square centred on the problem's place.
            x0 = r.P.Pt[0] - 2500; y0 = r.P.Pt[1] - 2500; x1 = r.P.Pt[0] + 2500; y1 = r.P.Pt[1] + 2500;
            if (chkMarker.IsChecked == true) marker = new[] { r.P.Pt[0], r.P.Pt[1], 700 };
        }
        else if (!Box(r.Area, out x0, out y0, out x1, out y1))
        {
            Status("У элемента нет контура на плане — показать нечего."); return;
        }
        // Nothing is selected unless the option is on. Otherwise the problem's ids are selected,
        // or the element itself for an element row.
        List<long> ids = chkSelect.IsChecked != true ? new List<long>() : r.P != null ? r.P.Ids : new List<long> { r.Area.Id };
        host.Show(this, r.Plan, x0, y0, x1, y1, ids, marker,
            "Показано: " + (r.P != null ? r.P.Kind + " — " : "") + Elem(r.Plan, r.Area) + " (" + r.Plan.Level + ")");
    }

    static bool Box(AreaIn a, out double x0, out double y0, out double x1, out double y1)
    {
        var pts = a == null ? new List<double[]>() : a.Loops.SelectMany(l => l).SelectMany(c => c.Pts).ToList();
        x0 = y0 = x1 = y1 = 0;
        if (pts.Count == 0) return false;
        x0 = pts.Min(p => p[0]); y0 = pts.Min(p => p[1]); x1 = pts.Max(p => p[0]); y1 = pts.Max(p => p[1]);
        // Margin is 12% of the longer side, at least 500 mm, as in the audit window.
        double m = Math.Max(Math.Max(x1 - x0, y1 - y0) * 0.12, 500);
        x0 -= m; y0 -= m; x1 += m; y1 += m;
        return true;
    }

    void OnClosed()
    {
        closed = true;
        // A silent read keeps the last valid thresholds when a field holds a bad value.
        ReadSettings(true);
        cfg.OnlyBad = chkOnlyBad.IsChecked == true;
        cfg.IfcFilter = Math.Max(0, cbFilter.SelectedIndex);
        cfg.AutoNav = chkAuto.IsChecked == true;
        cfg.Select = chkSelect.IsChecked == true;
        cfg.Marker = chkMarker.IsChecked == true;
        // Bounds are saved only in the normal state, so a maximised or minimised window does not
        // overwrite them.
        if (W.WindowState == WindowState.Normal) cfg.Win = new[] { W.Left, W.Top, W.Width, W.Height };
        cfg.Save();
        if (ReferenceEquals(Current, this)) Current = null;
        host.Closed();
    }
}
