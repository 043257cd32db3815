// Stand-in for Revit's UI API (Revit is a CAD host that is not rebuilt here): ribbon tabs, panels and buttons kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI
{
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(Application application)
        {
            ControlledApplication = new ControlledApplication(application);
            // The session external events run in.
            if (UIApplication.Current?.Application != application) new UIApplication(application);
        }

        public ControlledApplication ControlledApplication { get; }

        public void CreateRibbonTab(string tabName)
        {
            // Tabs are unlimited here; Revit throws InvalidOperationException once the maximum
            // number of custom tabs has been created.
            if (string.IsNullOrEmpty(tabName) || _tabs.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name is empty or already in use.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tabName);
            if (panels.Any(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel name is already in use.");
            var panel = new RibbonPanel(tabName, panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tabName);
            return panels.ToList();
        }
    }

    public enum ContextualHelpType { None, Url, ContextId, ChmFile }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; set; }
    }

    public abstract class RibbonItemData
    {
        private ContextualHelp _help;
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ImageSource ToolTipImage { get; set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) => _help = contextualHelp;
        public ContextualHelp GetContextualHelp() => _help;
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
    }

    // Items keep their data object, so reading names never touches an image type.
    public class RibbonItem
    {
        internal readonly RibbonItemData Data;
        internal RibbonItem(RibbonItemData data) { Data = data; }

        public string Name => Data.Name;
        public string ItemText { get => Data.Text; set => Data.Text = value; }
        public string ToolTip { get => Data.ToolTip; set => Data.ToolTip = value; }
        public string LongDescription { get => Data.LongDescription; set => Data.LongDescription = value; }
        public ImageSource ToolTipImage { get => Data.ToolTipImage; set => Data.ToolTipImage = value; }
        public ContextualHelp GetContextualHelp() => Data.GetContextualHelp();
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data) : base(data) { }
        public ImageSource Image { get => ((ButtonData)Data).Image; set => ((ButtonData)Data).Image = value; }
        public ImageSource LargeImage { get => ((ButtonData)Data).LargeImage; set => ((ButtonData)Data).LargeImage = value; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data) { }
        public string AssemblyName => ((PushButtonData)Data).AssemblyName;
        public string ClassName => ((PushButtonData)Data).ClassName;
    }

    public class PulldownButton : RibbonButton
    {
        internal PulldownButton(PulldownButtonData data) : base(data) { }
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data) : base(data) { }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; }

        internal string TabName { get; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item with this name is already on the panel.");
            RibbonItem item = itemData switch
            {
                PushButtonData p => new PushButton(p),
                SplitButtonData s => new SplitButton(s),
                PulldownButtonData d => new PulldownButton(d),
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported ribbon item data."),
            };
            _items.Add(item);
            if (item is PushButton button)
                lock (RevitCommandId.Buttons) RevitCommandId.Buttons[$"CustomCtrl_%CustomCtrl_%{TabName}%{Name}%{button.Name}"] = button;
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }
}
