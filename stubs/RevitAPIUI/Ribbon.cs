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

        public UIControlledApplication(Application application) { ControlledApplication = new ControlledApplication(application); }

        public ControlledApplication ControlledApplication { get; }

        public void CreateRibbonTab(string tabName)
        {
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

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
            ToolTipImage = data.ToolTipImage;
            ContextualHelp = data.GetContextualHelp();
        }

        private ContextualHelp ContextualHelp { get; set; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ImageSource ToolTipImage { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public ContextualHelp GetContextualHelp() => ContextualHelp;
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data) : base(data) { Image = data.Image; LargeImage = data.LargeImage; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PulldownButton : RibbonButton
    {
        private readonly List<PushButton> _items = new List<PushButton>();
        internal PulldownButton(PulldownButtonData data) : base(data) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            _items.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => _items.ToList();
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data) : base(data) { }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; Title = name; }

        internal string TabName { get; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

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

        public void AddSeparator() { }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }
}
