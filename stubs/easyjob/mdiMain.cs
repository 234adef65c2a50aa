// Stand-in for easyjob's main window: an MDI container whose type is named mdiMain, with its menu
// bar (File and Tools popups) in the toolbars manager tmMainMenu, as MenuInjector looks for them.
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinToolbars;

namespace rentelin.easyjob
{
    public class mdiMain : Form
    {
        public mdiMain()
        {
            Text = "easyjob";
            IsMdiContainer = true;
            Size = new Size(1280, 860);

            tmMainMenu = new UltraToolbarsManager();
            tmMainMenu.DockWithinContainer = this;
            var file = new PopupMenuTool("File");
            file.SharedProps.Caption = "&File";
            var tools = new PopupMenuTool("Tools");
            tools.SharedProps.Caption = "&Tools";
            var exit = new ButtonTool("Exit");
            exit.SharedProps.Caption = "E&xit";
            tmMainMenu.Tools.Add(file);
            tmMainMenu.Tools.Add(tools);
            tmMainMenu.Tools.Add(exit);
            file.Tools.AddTool("Exit");

            var menuBar = new UltraToolbar("MainMenu");
            menuBar.IsMainMenuBar = true;
            tmMainMenu.Toolbars.Add(menuBar);
            menuBar.Tools.AddTool("File");
            menuBar.Tools.AddTool("Tools");

            tmMainMenu.ToolClick += delegate(object s, ToolClickEventArgs e)
            {
                if (e.Tool.Key == "Exit")
                    Close();
            };
        }

        /// <summary>The menu bar's toolbars manager; MenuInjector reads it by name.</summary>
        public UltraToolbarsManager tmMainMenu { get; private set; }
    }
}
