/*
 * Bridges the modeless zones window to the Revit API. Each request is queued in ApiQueue under a
 * key and runs when Revit calls Execute through the external event. RevitHost posts three kinds of
 * request: a check that collects plans and zones for analysis, a jump to a zone carried out by
 * ZoneNav, and a marker reset on close. ZoneNav activates the plan, zooms to the zone, selects
 * boundary elements and passes a ring to Marker. Marker is a DirectContext3D server that draws the
 * ring only on the view where it was set, and it keeps its state in one static instance shared
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;

namespace XmlAgrZones;

/// <summary>Окно живёт в процессе Revit (modeless). Запросы к API идут через внешнее событие и выполняются по очереди.
///  Между проходами UI перерисовывается (DoEvents).</summary>
public class ApiQueue : IExternalEventHandler
{
    /// <summary>
    /// Must be assigned before Post can wake Revit; while it is null, Post only queues.
    /// </summary>
    public ExternalEvent Event;
    /// <summary>
    /// Keeps arrival order, and Execute always takes from the front.
    /// </summary>
    readonly List<KeyValuePair<string, Action<UIApplication>>> pending = new();
    /// ключ: свежий запрос заменяет висящие такие же (последний выигрывает)
    public void Post(string key, Action<UIApplication> a)
    {
        // For example, two "nav" posts before Execute leave only the second one, now at the end of
        // the queue.
        pending.RemoveAll(p => p.Key == key);
        pending.Add(new KeyValuePair<string, Action<UIApplication>>(key, a));
        Event?.Raise();
    }
    /// <summary>
    /// Each item is removed before it is called, so an action that posts again extends this same
    /// loop. An exception from one action is swallowed and the rest still run.
    /// </summary>
    public void Execute(UIApplication app) { while (pending.Count > 0) { var a = pending[0].Value; pending.RemoveAt(0); try { a(app); } catch { } } }
    public string GetName() => "XML-AGR Зоны";
}

public class RevitHost : IZonesHost
{
    readonly ApiQueue api;
    Document doc;
    public RevitHost(ApiQueue q, Document d) { api = q; doc = d; }

    /// <summary>
    /// Keyed "run", so repeated clicks while Revit is busy collapse into one check.
    /// </summary>
    public void Run(ZonesWindow ui) => api.Post("run", app =>
    {
        try
        {
            var u = app.ActiveUIDocument;
            // Without an open project, or in a family document, the check ends with a status
            // message and nothing is collected.
            if (u == null || u.Document.IsFamilyDocument) { ui.Status("Откройте проект Revit и нажмите «Проверить».", -1); return; }
            // Updated here so later Show calls navigate in the document that was just checked.
            doc = u.Document;
            ui.SetScopes(ZoneCollect.Scopes(doc));
            var plans = ui.Chosen();
            ui.Status("Сбор границ и зон…", 10);
            // Collect runs on this same thread, so the window repaints its status now.
            ZonesWindow.DoEvents();
            ui.Analyze(ZoneCollect.Collect(doc, plans, u.ActiveView), doc.Title);
        }
        catch (Exception ex) { ui.Fail(ex); }
    });

    public void Show(ZonesWindow ui, PlanIn plan, double x0, double y0, double x1, double y1,
        List<long> ids, double[] marker, string ok)
    {
        // Captured when the jump is requested, so ZoneNav compares the active document with the
        // one the check used.
        var d = doc;
        api.Post("nav", app =>
        {
            // ZoneNav returns null on success, so the caller's ok text is shown; otherwise its
            // message says why the jump did not happen.
            try { ui.Status(ZoneNav.Show(app, d, plan.ViewId, x0, y0, x1, y1, ids, marker) ?? ok, -1); }
            catch (Exception ex) { ui.Status("Не удалось показать: " + ex.Message, -1); }
        });
    }

    /// <summary>
    /// Clears without an owner, so any marker is removed when the window closes.
    /// </summary>
    public void Closed() => api.Post("mark", app => Marker.Clear(app));
}

/// <summary>Переход к зоне и её границам: активация плана, масштаб по рамке зоны, выделение граничных элементов,
///  метка места.</summary>
public static class ZoneNav
{
    /// <summary>
    /// Millimetres per foot. Incoming coordinates are in millimetres and Revit works in feet, so
    /// 3048 mm becomes 10 ft.
    /// </summary>
    const double Ft = 304.8;

    public static string Show(UIApplication app, Document doc, long viewId,
        double x0, double y0, double x1, double y1, IEnumerable<long> select, double[] marker,
        object markerOwner = null)
    {
        var u = app.ActiveUIDocument;
        // Refuses to act while another document is active, since the ids and the view belong to
        // doc.
        if (u == null || !u.Document.Equals(doc))
            return $"Перейдите в проект «{doc.Title}» — проверка делалась в нём.";
        // A non-positive id means no zoning plan exists for this scheme and level.
        var view = viewId > 0 ? doc.GetElement(Rvt.EId(viewId)) as View : null;
        if (view == null) return "Нет плана зонирования для этой схемы и уровня — создайте его, чтобы перейти к месту.";
        // Switches only when needed, so the current view is not activated again.
        if (u.ActiveView == null || !u.ActiveView.Id.Equals(view.Id)) u.ActiveView = view;
        // The zoom corners and the marker sit at the plan's level elevation; other views use zero.
        double z = 0; if (view is ViewPlan vp && vp.GenLevel != null) z = vp.GenLevel.Elevation;
        // Null when the view has no open window, in which case the zoom is skipped.
        var uiv = u.GetOpenUIViews().FirstOrDefault(v => v.ViewId.Equals(view.Id));
        // рамка по контуру зоны
        uiv?.ZoomAndCenterRectangle(new XYZ(x0 / Ft, y0 / Ft, z), new XYZ(x1 / Ft, y1 / Ft, z));
        var ids = new List<ElementId>();
        // Ids that no longer resolve to an element are dropped, so SetElementIds receives only
        // existing elements.
        if (select != null) foreach (var bid in select) { var e = doc.GetElement(Rvt.EId(bid)); if (e != null) ids.Add(e.Id); }
        try { u.Selection.SetElementIds(ids); } catch { }
        // marker holds x and y in millimetres and the radius as its third value. A null marker
        // passes a null centre and a zero radius.
        Marker.Set(doc, view.Id, marker == null ? null : new XYZ(marker[0] / Ft, marker[1] / Ft, z), marker == null ? 0 : marker[2] / Ft, markerOwner);
        try { u.RefreshActiveView(); } catch { }   // метку и выделение рисуют по обновлению вида
        return null;
    }
}

/// <summary>Метка места на плане: кольцо из отрезков на высоте уровня, рисуется через DirectContext3D только на том виде,
///  где поставлена. Сервер регистрируется однажды на сессию и далее только обновляется. Метка живёт до закрытия окна
///  или сброса.</summary>
public class Marker : IDirectContext3DServer
{
    /// <summary>
    /// A fixed id lets a registration left by an earlier load of the assembly be found and
    /// replaced.
    /// </summary>
    private static readonly Guid ServerId = new("6B1E3D2A-58C4-4F0B-9D17-2A6E8C41F5B3");
    /// <summary>
    /// The single registered server; Set and Clear change its fields and never create a second
    /// server.
    /// </summary>
    static Marker inst;
    Document doc;
    ElementId viewId;
    XYZ center;
    double radius;
    object owner;

    /// owner — кто поставил метку; Clear с владельцем снимает только его метку
    public static void Set(Document doc, ElementId viewId, XYZ center, double radius, object owner = null)
    {
        try
        {
            if (inst == null)
            {
                // With no centre there is nothing to draw, so no server is registered just to
                // clear.
                if (center == null) return;
                if (ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService)
                    is not MultiServerService svc) return;
                var m = new Marker();
                if (svc.GetRegisteredServerIds().Contains(ServerId)) svc.RemoveServer(ServerId); // после перезагрузки сборки свой хвост
                svc.AddServer(m);
                var ids = svc.GetActiveServerIds();
                // The server must also be among the active ones, or Revit will not call it.
                if (!ids.Contains(ServerId)) ids.Add(ServerId);
                svc.SetActiveServers(ids);
                inst = m;
            }
            // Replaces any earlier marker, including its owner. A null centre hides the ring.
            inst.doc = doc; inst.viewId = viewId; inst.center = center; inst.radius = radius; inst.owner = owner;
        }
        catch { /* метку не поставить — переход от этого не страдает */ }
    }

    public static void Clear(UIApplication app, object owner = null)
    {
        if (inst == null || inst.center == null) return;
        // Owners are compared by reference.
        if (owner != null && inst.owner != owner) return;   // чужую метку не снимает — гасит только её хозяин
        // With no centre, CanExecute returns false and RenderScene returns early; the server stays
        // registered.
        inst.center = null;
        try { app.ActiveUIDocument?.RefreshActiveView(); } catch { }
    }

    public Guid GetServerId() => ServerId;
    public string GetVendorId() => "XMLAGR";
    public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;
    public string GetName() => "XML-AGR Зоны: метка места";
    public string GetDescription() => "Кольцо вокруг проблемного места границ зон";
    public string GetApplicationId() => "";
    public string GetSourceId() => "";
    public bool UsesHandles() => false;
    public bool UseInTransparentPass(View view) => false;

    public bool CanExecute(View view)
    {
        // Draws only on the exact view and document where the marker was set.
        try { return center != null && doc != null && view != null && view.Document.Equals(doc) && view.Id.Equals(viewId); }
        catch { return false; }
    }

    public Outline GetBoundingBox(View view)
    {
        if (center == null) return null;
        // 1.6 times the radius matches the outer end of the tick marks, so the box covers the
        // whole drawing.
        var r = radius * 1.6;
        return new Outline(center - new XYZ(r, r, 1), center + new XYZ(r, r, 1));
    }

    public void RenderScene(View view, DisplayStyle style)
    {
        if (center == null) return;
        try
        {
            var segs = new List<XYZ[]>();
            // три близких кольца для толщины и четыре риски наружу
            foreach (var k in new[] { 1.0, 1.04, 1.08 })
            {
                var rr = radius * k;
                // 72 segments of 5 degrees each approximate the circle.
                for (int a = 0; a < 72; a++)
                {
                    double t1 = 2 * Math.PI * a / 72, t2 = 2 * Math.PI * (a + 1) / 72;
                    segs.Add(new[] { center + new XYZ(rr * Math.Cos(t1), rr * Math.Sin(t1), 0), center + new XYZ(rr * Math.Cos(t2), rr * Math.Sin(t2), 0) });
                }
            }
            foreach (var d in new[] { new XYZ(1, 0, 0), new XYZ(-1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, -1, 0) })
                segs.Add(new[] { center + d * radius * 1.08, center + d * radius * 1.6 });

            // Two vertices per segment: 3 rings × 72 plus 4 ticks gives 220 segments and 440
            // vertices.
            int n = segs.Count * 2;
            var vb = new VertexBuffer(n * VertexPositionColored.GetSizeInFloats());
            vb.Map(n * VertexPositionColored.GetSizeInFloats());
            var vs = vb.GetVertexStreamPositionColored();
            var col = new ColorWithTransparency(230, 40, 20, 0);
            foreach (var s in segs) { vs.AddVertex(new VertexPositionColored(s[0], col)); vs.AddVertex(new VertexPositionColored(s[1], col)); }
            vb.Unmap();

            // Each line takes IndexLine.GetSizeInShortInts() shorts. Line k joins vertices 2k and
            // 2k+1, in the order they were written above.
            int ni = segs.Count * IndexLine.GetSizeInShortInts();
            var ib = new IndexBuffer(ni);
            ib.Map(ni);
            var iss = ib.GetIndexStreamLine();
            for (int k = 0; k < segs.Count; k++)
                iss.AddLine(new IndexLine(2 * k, 2 * k + 1));
            ib.Unmap();

            var v = new VertexFormat(VertexFormatBits.PositionColored);
            // Draws segs.Count lines starting from vertex 0.
            DrawContext.FlushBuffer(vb, n, ib, ni, v, new EffectInstance(VertexFormatBits.PositionColored),
                PrimitiveType.LineList, 0, segs.Count);
        }
        catch { /* метку не отрисовать — вид от этого не страдает */ }
    }
}
