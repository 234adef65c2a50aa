// Stand-in for Infragistics.Shared and Infragistics.Win.UltraWinToolbars, the host's menu control:
// a toolbars manager whose tools are kept by key and placed into popups and the main menu bar,
// drawn as a real WinForms MenuStrip on the host form. Clicking a button raises ToolClick.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Infragistics.Shared;

namespace Infragistics.Shared
{
    /// <summary>The base of everything the manager keeps by key.</summary>
    public abstract class KeyedSubObjectBase
    {
        protected KeyedSubObjectBase(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }
}

namespace Infragistics.Win.UltraWinToolbars
{
    public class UltraToolbarsManager
    {
        public UltraToolbarsManager()
        {
            Tools = new ToolsCollection(() => this, null);
            Toolbars = new UltraToolbarsCollection(this);
        }

        /// <summary>The form the toolbars are drawn on.</summary>
        public Control DockWithinContainer { get; set; }

        /// <summary>Every tool of the manager; popups and toolbars place them by key.</summary>
        public ToolsCollection Tools { get; private set; }

        public UltraToolbarsCollection Toolbars { get; private set; }

        public event ToolClickEventHandler ToolClick;

        internal void OnToolClick(ToolBase tool)
        {
            ToolClickEventHandler handler = ToolClick;
            if (handler != null)
                handler(this, new ToolClickEventArgs(tool));
        }
    }

    public delegate void ToolClickEventHandler(object sender, ToolClickEventArgs e);

    public class ToolClickEventArgs : EventArgs
    {
        public ToolClickEventArgs(ToolBase tool)
        {
            Tool = tool;
        }

        public ToolBase Tool { get; private set; }
    }

    /// <summary>A tool, drawn as one menu item.</summary>
    public abstract class ToolBase : KeyedSubObjectBase
    {
        internal readonly ToolStripMenuItem Item = new ToolStripMenuItem();
        internal UltraToolbarsManager Manager;

        protected ToolBase(string key) : base(key)
        {
            SharedProps = new SharedProps(Item);
        }

        public SharedProps SharedProps { get; private set; }

        public string CaptionResolved
        {
            get { return Item.Text; }
        }
    }

    public class SharedProps
    {
        private readonly ToolStripMenuItem _item;

        internal SharedProps(ToolStripMenuItem item)
        {
            _item = item;
        }

        public string Caption
        {
            get { return _item.Text; }
            set { _item.Text = value; }
        }
    }

    public class ButtonTool : ToolBase
    {
        public ButtonTool(string key) : base(key)
        {
            Item.Click += delegate { Manager.OnToolClick(this); };
        }
    }

    public class PopupMenuTool : ToolBase
    {
        public PopupMenuTool(string key) : base(key)
        {
            Tools = new ToolsCollection(() => Manager, Item.DropDownItems);
        }

        /// <summary>The tools placed in this popup.</summary>
        public ToolsCollection Tools { get; private set; }
    }

    /// <summary>A toolbar; the main menu bar is the form's MenuStrip.</summary>
    public class UltraToolbar : KeyedSubObjectBase
    {
        internal readonly MenuStrip Strip = new MenuStrip();
        internal UltraToolbarsManager Manager;

        public UltraToolbar(string key) : base(key)
        {
            Tools = new ToolsCollection(() => Manager, Strip.Items);
        }

        public bool IsMainMenuBar { get; set; }

        /// <summary>The tools placed on this toolbar.</summary>
        public ToolsCollection Tools { get; private set; }
    }

    /// <summary>
    /// The manager's own tools (Add), or the tools placed in a popup or on a toolbar (AddTool,
    /// by the key of a tool the manager already has).
    /// </summary>
    public class ToolsCollection : IEnumerable
    {
        private readonly List<ToolBase> _tools = new List<ToolBase>();
        private readonly Func<UltraToolbarsManager> _manager;
        private readonly ToolStripItemCollection _shown;    // null for the manager's own tools

        internal ToolsCollection(Func<UltraToolbarsManager> manager, ToolStripItemCollection shown)
        {
            _manager = manager;
            _shown = shown;
        }

        public bool Exists(string key)
        {
            return Find(key) != null;
        }

        public void Add(ToolBase tool)
        {
            tool.Manager = _manager();
            _tools.Add(tool);
        }

        public void Remove(ToolBase tool)
        {
            _tools.Remove(tool);
        }

        public ToolBase AddTool(string key)
        {
            ToolBase tool = _manager().Tools.Find(key);
            if (tool == null)
                throw new ArgumentException("The manager has no tool with the key '" + key + "'.");
            _tools.Add(tool);
            _shown.Add(tool.Item);
            return tool;
        }

        public IEnumerator GetEnumerator()
        {
            return _tools.GetEnumerator();
        }

        private ToolBase Find(string key)
        {
            return _tools.Find(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class UltraToolbarsCollection : IEnumerable
    {
        private readonly List<UltraToolbar> _bars = new List<UltraToolbar>();
        private readonly UltraToolbarsManager _manager;

        internal UltraToolbarsCollection(UltraToolbarsManager manager)
        {
            _manager = manager;
        }

        /// <summary>Adds the toolbar and draws it on the manager's form.</summary>
        public void Add(UltraToolbar bar)
        {
            bar.Manager = _manager;
            _bars.Add(bar);
            _manager.DockWithinContainer.Controls.Add(bar.Strip);
            Form form = _manager.DockWithinContainer as Form;
            if (bar.IsMainMenuBar && form != null)
                form.MainMenuStrip = bar.Strip;
        }

        public IEnumerator GetEnumerator()
        {
            return _bars.GetEnumerator();
        }
    }
}
