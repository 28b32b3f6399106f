// Part of a plain stand-in for the Revit API (host program, not rebuilt), used to build and test the add-in without Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Cancelled, Failed }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise runs the handler with UIApplication.Current: posted to SynchronizationContext.Current if there is one, else at once.</summary>
    public class ExternalEvent
    {
        readonly IExternalEventHandler handler;
        bool disposed;

        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        public void Raise()
        {
            if (disposed) return;
            SynchronizationContext ctx = SynchronizationContext.Current;
            if (ctx != null) ctx.Post(_ => Run(), null);
            else Run();
        }

        void Run()
        {
            if (!disposed) handler.Execute(UIApplication.Current);
        }

        /// <summary>Later raises do nothing.</summary>
        public void Dispose() { disposed = true; }
    }

    /// <summary>Setting Application also makes it UIApplication.Current.</summary>
    public class ExternalCommandData
    {
        UIApplication application;

        public UIApplication Application
        {
            get => application;
            set { application = value; UIApplication.Current = value; }
        }
    }

    public class UIApplication
    {
        public UIApplication() { }
        public UIApplication(UIDocument uiDocument) { ActiveUIDocument = uiDocument; }

        /// <summary>The running application that ExternalEvent handlers receive.</summary>
        public static UIApplication Current { get; set; }

        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    /// <summary>Records what it is asked: active view, open views, selection and refresh count.</summary>
    public class UIDocument
    {
        readonly List<UIView> views = new List<UIView>();
        View activeView;

        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();
        public int RefreshCount { get; private set; }

        /// <summary>Setting a view also opens a UIView for it (once per view).</summary>
        public View ActiveView
        {
            get => activeView;
            set
            {
                activeView = value;
                if (value != null && !views.Any(v => v.ViewId.Equals(value.Id))) views.Add(new UIView(value.Id));
            }
        }

        public IList<UIView> GetOpenUIViews() => new List<UIView>(views);

        public void RefreshActiveView() { RefreshCount++; }
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }
        /// <summary>The corners of the last ZoomAndCenterRectangle call (null before one).</summary>
        public XYZ ZoomCorner1 { get; private set; }
        public XYZ ZoomCorner2 { get; private set; }

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            ZoomCorner1 = viewCorner1;
            ZoomCorner2 = viewCorner2;
        }
    }

    /// <summary>Ribbon tabs and panels in memory.</summary>
    public class UIControlledApplication
    {
        readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        /// <summary>Throws ArgumentException when the tab exists.</summary>
        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName) || tabs.ContainsKey(tabName))
                throw new ArgumentException("The tab name is empty or already used.", nameof(tabName));
            tabs[tabName] = new List<RibbonPanel>();
        }

        /// <summary>A copy of the tab's panels; throws ArgumentException for an unknown tab.</summary>
        public List<RibbonPanel> GetRibbonPanels(string tabName) => new List<RibbonPanel>(Tab(tabName));

        /// <summary>Throws ArgumentException for an unknown tab or a panel name already on it.</summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            List<RibbonPanel> panels = Tab(tabName);
            if (string.IsNullOrEmpty(panelName) || panels.Any(p => p.Name == panelName))
                throw new ArgumentException("The panel name is empty or already used.", nameof(panelName));
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        List<RibbonPanel> Tab(string tabName)
        {
            if (tabName == null || !tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
                throw new ArgumentException("No such tab.", nameof(tabName));
            return panels;
        }
    }

    public class RibbonPanel
    {
        readonly List<PushButtonData> items = new List<PushButtonData>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }
        /// <summary>The buttons added, in order.</summary>
        public IReadOnlyList<PushButtonData> Items => items;

        public void AddItem(PushButtonData itemData) { items.Add(itemData); }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        /// <summary>object: the stand-in has no WPF.</summary>
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }

    /// <summary>Writes "title: text" to the console.</summary>
    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine(title + ": " + mainInstruction);
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        List<ElementId> ids = new List<ElementId>();

        internal Selection() { }

        /// <summary>The ids of the last SetElementIds call.</summary>
        public IList<ElementId> ElementIds => ids.AsReadOnly();

        public void SetElementIds(ICollection<ElementId> elementIds) { ids = new List<ElementId>(elementIds); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    /// <summary>Placeholder: the add-in imports this namespace but uses nothing from it.</summary>
    internal static class Placeholder
    {
    }
}
