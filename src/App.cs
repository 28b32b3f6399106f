/*
 * Registers the add-in's ribbon UI when Revit starts. It makes sure the tab exists, reuses or
 * creates one panel on it, and adds two push buttons that run Command and AuditCommand from this
 * same assembly. Each ribbon call sits in its own try block, so a failure such as the tab already
 * existing is swallowed and startup carries on. If no panel can be obtained, startup still reports
 * success, just without buttons. Shutdown does nothing.
 */
using System;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace XmlAgrZones
{
    /// <summary>Приложение: одна вкладка, две кнопки — «Зоны и помещения» и «Анализ площадей» (без записи в модель).</summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Tab name used both to create the tab and to look up its panels, so the two must stay
        /// identical.
        /// </summary>
        public const string Tab = "XML-AGR IDS";

        public Result OnStartup(UIControlledApplication app)
        {
            try { app.CreateRibbonTab(Tab); } catch (Exception) { }
            RibbonPanel panel = null;
            try
            {
                // Searches the tab for an existing panel with this name so that repeated
                // registration does not add a second panel; if several match, the last one found
                // is used.
                foreach (RibbonPanel p in app.GetRibbonPanels(Tab))
                {
                    if (p.Name == "Зоны и помещения") { panel = p; }
                }
            }
            catch (Exception) { }
            if (panel == null)
            {
                try { panel = app.CreateRibbonPanel(Tab, "Зоны и помещения"); }
                catch (Exception) { }
            }
            // Buttons cannot be added without a panel, yet the result is still Succeeded, so Revit
            // keeps the add-in loaded without showing an error.
            if (panel == null) return Result.Succeeded;

            // Кнопка «Зоны и помещения» — проверка границ зон (Area) и помещений (Room), только чтение.
            var cb = new PushButtonData("XmlAgrZonesCheck", "Зоны и\nпомещения",
                Assembly.GetExecutingAssembly().Location, typeof(Command).FullName);
            cb.ToolTip = "Проверка границ зон (Area) и помещений (Room): сколько зон и помещений с проблемами и где они — недотянутые и выступающие линии (в том числе до стен), линии внутри стен, наложения, очень короткие участки, острые углы и касания, узкие места у дуг и линий, контур не сходится. Щелчок по месту — переход на план. Модель не изменяется.";
            // Each button takes the same image at 32 pixels for its large icon and 16 pixels for
            // its small icon.
            cb.LargeImage = Res.Png("icon.png", 32);
            cb.Image = Res.Png("icon.png", 16);
            panel.AddItem(cb);
            // Кнопка «Анализ площадей» — методика контроля площадей зон/помещений (ГлавАПУ/СПП + XML-AGR).
            var ab = new PushButtonData("XmlAgrZonesAudit", "Анализ\nплощадей",
                Assembly.GetExecutingAssembly().Location, typeof(AuditCommand).FullName);
            ab.ToolTip = "Анализ площадей зон (Area) и помещений (Room) по методике ГлавАПУ для СПП в ГНС, общей площади и площади квартир: границы по граням наружных стен, перекрытия зон одной схемы, площади и параметры-копии площади, отверстия в контурах, пустые обязательные параметры, подземные уровни в СПП, соотношения схем (СПП и общая) и помещений, площадь квартир. Таблица замечаний с переходом на план, выгрузка в CSV. Модель не изменяется.";
            ab.LargeImage = Res.Png("areaaudit.png", 32);
            ab.Image = Res.Png("areaaudit.png", 16);
            panel.AddItem(ab);

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            return Result.Succeeded;
        }
    }
}
