/*
 * Implements the two ribbon commands. Each command refuses to run without an open project
 * document, then either brings its already open modeless window to the front or builds a new one.
 * Building a window creates an ApiQueue registered as a Revit ExternalEvent, wraps the queue and
 * the active document in a host object, and hands the host plus Revit's main window handle to the
 * WPF window. The window is then stored in its class's static Current slot, which is what makes a
 * second click reuse it. Exceptions are shown in a dialog and reported to Revit as Failed.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using XmlAgrZones.Audit;

namespace XmlAgrZones
{
    /// <summary>Кнопка «Зоны и помещения»: проверка границ зон и помещений (UI на WPF, ModeLess).</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uiapp = data.Application;
            // Rejects both the case with no active document and a family document; the user is
            // asked to open a project and the command ends as Cancelled.
            if (uiapp.ActiveUIDocument == null || uiapp.ActiveUIDocument.Document.IsFamilyDocument)
            {
                TaskDialog.Show("Проверка зон", "Откройте проект Revit и повторите.");
                return Result.Cancelled;
            }
            try
            {
                // Current is non-null once Open has run, so a repeated click only activates the
                // existing window instead of creating another.
                if (ZonesWindow.Current != null)
                {
                    ZonesWindow.Current.W.Activate();
                    return Result.Succeeded;
                }
                Open(uiapp);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows message for a Failed result, while the dialog shows the whole
                // exception text including its stack trace.
                message = ex.Message;
                TaskDialog.Show("Проверка зон", "Ошибка: " + ex);
                return Result.Failed;
            }
        }

        public static ZonesWindow Open(UIApplication uiapp)
        {
            // The handler is created before its event because ExternalEvent.Create needs the
            // handler instance; the event is then stored on that same queue so it can be raised
            // later.
            var api = new ApiQueue();
            api.Event = ExternalEvent.Create(api);
            Document doc = uiapp.ActiveUIDocument.Document;
            var host = new RevitHost(api, doc);
            // Владелец окна — главное окно Revit.
            var window = new ZonesWindow(host, ZoneCollect.Scopes(doc), uiapp.MainWindowHandle);
            // Current is assigned before Show so that Execute's reuse check finds the window from
            // this point on.
            ZonesWindow.Current = window;
            window.Show();
            return window;
        }
    }

    /// <summary>Кнопка «Анализ площадей»: методика ГлавАПУ/СПП + XML-AGR (UI на WPF, ModeLess).</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AuditCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uiapp = data.Application;
            if (uiapp.ActiveUIDocument == null || uiapp.ActiveUIDocument.Document.IsFamilyDocument)
            {
                TaskDialog.Show("Анализ площадей", "Откройте проект Revit и повторите.");
                return Result.Cancelled;
            }
            try
            {
                if (AuditWindow.Current != null)
                {
                    AuditWindow.Current.W.Activate();
                    return Result.Succeeded;
                }
                Open(uiapp);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show("Анализ площадей", "Ошибка: " + ex);
                return Result.Failed;
            }
        }

        public static AuditWindow Open(UIApplication uiapp)
        {
            var api = new ApiQueue();
            api.Event = ExternalEvent.Create(api);
            // Unlike the zones window, nothing is precomputed from the document; the audit host
            // receives only the queue and the document.
            var host = new AuditRevitHost(api, uiapp.ActiveUIDocument.Document);
            // Владелец — главное окно Revit, см. ZonesWindow.
            var window = new AuditWindow(host, uiapp.MainWindowHandle);
            AuditWindow.Current = window;
            window.Show();
            return window;
        }
    }
}
