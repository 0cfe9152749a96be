// Stand-in for the NinjaTrader 8 platform, written from this project's calls: the add-on base, the
// platform's windows, tabs and menu items, workspace persistence, the instrument picker, output and globals.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults }
    public enum PrintTo { OutputTab1 }

    public abstract class AddOnBase
    {
        public State State { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }

    public static class Extensions
    {
        public static object FindFirst(DependencyObject root, string name) => LogicalTreeHelper.FindLogicalNode(root, name);
    }
}

namespace NinjaTrader.Code
{
    public static class Output
    {
        /// <summary>
        /// Writes to the console in this stub, and ignores the PrintTo tab, where NinjaTrader
        /// prints to its Output window.
        /// </summary>
        public static void Process(string line, NinjaTrader.NinjaScript.PrintTo printTo) => Console.WriteLine(line);
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        /// <summary>
        /// Gives the calling thread's dispatcher here, while NinjaTrader hands out one of its UI
        /// thread dispatchers at random.
        /// </summary>
        public static Dispatcher RandomDispatcher => Dispatcher.CurrentDispatcher;
        public static DateTime MaxDate => DateTime.MaxValue;
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTMenuItem : MenuItem { }

    public class NTWindow : Window
    {
        public string Caption { get => Title; set => Title = value; }
        public TabControl MainTabControl => Content as TabControl;
    }

    // A tab page's header is its TabName with variables such as @INSTRUMENT_FULL filled by GetHeaderPart.
    public class NTTabPage : TabItem
    {
        private string tabName;
        public string TabName { get => tabName; set { tabName = value; Header = GetHeaderPart(value); } }
        public virtual void Cleanup() { }
        protected internal virtual string GetHeaderPart(string variable) => variable;
        protected internal virtual void Save(XElement element) { }
        protected internal virtual void Restore(XElement element) { }
    }

    public interface INTTabFactory
    {
        NTWindow CreateParentWindow();
        NTTabPage CreateTabPage(string typeName, bool isTrue);
    }

    public class WorkspaceOptions
    {
        public WorkspaceOptions(string name, Window window)
        {
            Name = name;
            Window = window;
        }

        public string Name { get; }
        public Window Window { get; }
    }

    public interface IWorkspacePersistence
    {
        void Restore(XDocument document, XElement element);
        void Save(XDocument document, XElement element);
        WorkspaceOptions WorkspaceOptions { get; set; }
    }

    public static class TabControlManager
    {
        public static readonly DependencyProperty IsMovableProperty = DependencyProperty.RegisterAttached("IsMovable", typeof(bool), typeof(TabControlManager));
        public static readonly DependencyProperty FactoryProperty = DependencyProperty.RegisterAttached("Factory", typeof(INTTabFactory), typeof(TabControlManager));

        public static void SetIsMovable(TabControl tabControl, bool value) => tabControl.SetValue(IsMovableProperty, value);
        public static void SetFactory(TabControl tabControl, INTTabFactory value) => tabControl.SetValue(FactoryProperty, value);

        public static void AddNTTabPage(this TabControl tabControl, NTTabPage page)
        {
            tabControl.Items.Add(page);
            tabControl.SelectedItem = page;
        }

        // Each page is saved under its own TabPage element, in tab order.
        public static void SaveToXElement(this TabControl tabControl, XElement element)
        {
            element.RemoveNodes();
            foreach (NTTabPage page in tabControl.Items.OfType<NTTabPage>())
            {
                var pageElement = new XElement("TabPage");
                page.Save(pageElement);
                element.Add(pageElement);
            }
        }

        public static void RestoreFromXElement(this TabControl tabControl, XElement element)
        {
            var pages = tabControl.Items.OfType<NTTabPage>().ToList();
            var pageElements = element.Elements("TabPage").ToList();
            for (int i = 0; i < pages.Count && i < pageElements.Count; i++)
                pages[i].Restore(pageElements[i]);
        }
    }

    // Picks an instrument by its full name and raises InstrumentChanged with that Instrument as sender.
    public class InstrumentSelector : Control
    {
        public event EventHandler InstrumentChanged;

        public void SetValue(string fullName)
        {
            Instrument instrument;
            if (Instrument.Known.TryGetValue(fullName, out instrument))
                InstrumentChanged?.Invoke(instrument, EventArgs.Empty);
        }
    }
}

namespace NinjaTrader.Gui
{
    public class ControlCenter : NinjaTrader.Gui.Tools.NTWindow { }
}
