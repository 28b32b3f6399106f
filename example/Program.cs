// Пример: делает то, что делает Revit, и не более. Строит небольшую модель в заглушке Revit API (stubs/RevitAPI),
// вызывает App.OnStartup, создаёт команду каждой кнопки ленты по имени класса и вызывает Execute, затем крутит
// диспетчер WPF, пока окна не закрыты. С аргументом preview вместо этого открывает оба окна на PreviewHost и
// AuditPreviewHost по данным той же модели и после закрытия печатает их журналы. Нужна Windows (WPF); на Linux пример
// только собирается.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

static class Program
{
    const double Ft = 304.8;

    static XYZ P(double xMm, double yMm) => new XYZ(xMm / Ft, yMm / Ft, 0);

    /// <summary>Линии по замкнутому многоугольнику (мм) и петля сегментов границы по ним.</summary>
    static List<BoundarySegment> Outline(Document doc, BuiltInCategory cat, AreaScheme scheme, Level level, params XYZ[] pts)
    {
        var loop = new List<BoundarySegment>();
        for (int i = 0; i < pts.Length; i++)
        {
            var ln = doc.Add(new CurveElement { GeometryCurve = Line.CreateBound(pts[i], pts[(i + 1) % pts.Length]),
                Category = cat, AreaScheme = scheme, LevelId = level.Id });
            loop.Add(new BoundarySegment(ln.GeometryCurve, ln.Id));
        }
        return loop;
    }

    [STAThread]
    static void Main(string[] args)
    {
        var doc = new Document { Title = "Пример" };
        var phase = doc.Add(new Phase { Name = "Новая конструкция" });
        var level = doc.Add(new Level { Name = "Этаж 1", Elevation = 0 });
        var scheme = doc.Add(new AreaScheme { Name = "СПП в ГНС" });

        // Зона СПП 20 × 15 м по четырём линиям границ.
        var zone = Outline(doc, BuiltInCategory.OST_AreaSchemeLines, scheme, level,
            P(0, 0), P(20000, 0), P(20000, 15000), P(0, 15000));
        doc.Add(new Area { Name = "СПП", Number = "1", AreaScheme = scheme, LevelId = level.Id,
            Area = 300e6 / (Ft * Ft), Perimeter = 70000 / Ft, Location = new LocationPoint(P(10000, 7500)),
            Boundary = new List<IList<BoundarySegment>> { zone } });

        // Наружная стена 300 мм вдоль южной границы, снаружи контура.
        var wt = doc.Add(new WallType { Name = "Наружная 300", Width = 300 / Ft, Function = WallFunction.Exterior });
        doc.Add(new Wall { WallType = wt, LevelId = level.Id, CreatedPhaseId = phase.Id,
            Location = new LocationCurve(Line.CreateBound(P(0, -150), P(20000, -150))) });

        // Помещение 5 × 4 м по линиям разделения.
        var room = Outline(doc, BuiltInCategory.OST_RoomSeparationLines, null, level,
            P(1000, 1000), P(6000, 1000), P(6000, 5000), P(1000, 5000));
        doc.Add(new Room { Name = "Кухня", Number = "101", LevelId = level.Id, PhaseId = phase.Id, UnboundedHeight = 3000 / Ft,
            Area = 20e6 / (Ft * Ft), Location = new LocationPoint(P(3500, 3000)),
            Boundary = new List<IList<BoundarySegment>> { room } });

        doc.Add(new ViewPlan { Name = "СПП · Этаж 1", ViewType = ViewType.AreaPlan, GenLevel = level, AreaScheme = scheme, PhaseId = phase.Id });
        var floor = doc.Add(new ViewPlan { Name = "Этаж 1", GenLevel = level, PhaseId = phase.Id });
        var uiapp = new UIApplication(new UIDocument(doc) { ActiveView = floor });

        // Revit вызывает внешние события в своём цикле сообщений: здесь это диспетчер WPF.
        var app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
        SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
        if (args.Length > 0 && args[0] == "preview")
        {
            // Предпросмотр без Revit: окна получают заранее собранные данные, переходы пишутся в журналы хостов.
            var zones = new XmlAgrZones.PreviewHost { Plans = XmlAgrZones.ZoneCollect.Collect(doc, XmlAgrZones.ZoneCollect.Scopes(doc), floor) };
            var audit = new XmlAgrZones.Audit.AuditPreviewHost();
            audit.Input = XmlAgrZones.Audit.AuditCollect.Collect(doc, XmlAgrZones.Config.Load().AuditCfg, out audit.Notes, null, floor);
            new XmlAgrZones.ZonesWindow(zones, XmlAgrZones.ZoneCollect.Scopes(doc), IntPtr.Zero).Show();
            new XmlAgrZones.Audit.AuditWindow(audit, IntPtr.Zero).Show();
            app.Run();
            Console.WriteLine(string.Join(Environment.NewLine, zones.Log));
            Console.WriteLine(string.Join(Environment.NewLine, audit.Log));
            return;
        }
        var ribbon = new UIControlledApplication();
        new XmlAgrZones.App().OnStartup(ribbon);
        foreach (RibbonPanel panel in ribbon.GetRibbonPanels(XmlAgrZones.App.Tab))
            foreach (PushButtonData b in panel.Items)
            {
                var cmd = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(b.AssemblyName).GetType(b.ClassName));
                string message = "";
                Result r = cmd.Execute(new ExternalCommandData { Application = uiapp }, ref message, new ElementSet());
                Console.WriteLine(b.Name + ": " + r + (message.Length > 0 ? " — " + message : ""));
            }
        app.Run();
    }
}
