/*
 * Lets the window run without Revit. Run offers the preset Plans as scopes and analyses the plans
 * that match the user's choice, while Show and Closed only append to Log. Each call adds one Log
 * entry, so the order of calls can be checked afterwards.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace XmlAgrZones;

/// <summary>Предпросмотр окна без Revit: планы задаются заранее, переходы пишутся в журнал.</summary>
public class PreviewHost : IZonesHost
{
    public List<PlanIn> Plans = new();
    public List<string> Log = new();

    public void Run(ZonesWindow ui)
    {
        ui.SetScopes(Plans.Select(p => new SchemeLevel { Kind = p.Kind, SchemeId = p.SchemeId, LevelId = p.LevelId, Scheme = p.Scheme, Level = p.Level }).ToList());
        var ch = ui.Chosen();
        // A plan is kept when a chosen scope has the same Kind, SchemeId and LevelId.
        ui.Analyze(Plans.Where(p => ch.Any(c => c.Kind == p.Kind && c.SchemeId == p.SchemeId && c.LevelId == p.LevelId)).ToList(), "предпросмотр");
        Log.Add("run");
    }

    public void Show(ZonesWindow ui, PlanIn plan, double x0, double y0, double x1, double y1,
        List<long> ids, double[] marker, string ok)
    {
        // Invariant culture with F0 keeps entries stable across locales: x0 = 1234.6 is logged as
        // 1235.
        Log.Add(string.Format(CultureInfo.InvariantCulture, "show {0:F0} {1:F0} {2:F0} {3:F0} ids={4} marker={5}",
            x0, y0, x1, y1, string.Join(",", ids), marker == null ? "-" : "+"));
        ui.Status(ok, -1);
    }

    public void Closed() => Log.Add("closed");
}
