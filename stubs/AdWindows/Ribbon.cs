// Stand-in for Autodesk.Windows (AdWindows), not AutoCAD's: only the ribbon members QuareRioRibbon uses. There is no ribbon here, so ComponentManager.Ribbon stays null.
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; }
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public Orientation Orientation { get; set; }
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public string Command { get; set; }
    }
}
