using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using Infragistics.Shared;
using Infragistics.Win.UltraWinToolbars;

namespace rentelin.easyjob.Customizing.RALSAVEL.Center
{
    /// <summary>
    /// Adds a "RALSAVEL Center" entry to the host's own Tools menu - found by its natural name.
    /// TryInject sits on a timer because the menu appears a moment after our module loads.
    /// Only when no Tools popup exists does the entry go onto the main menu bar itself.
    /// </summary>
    internal static class MenuInjector
    {
        // one shared handler, and one action per entry behind it
        private static readonly Dictionary<string, Action> ClickHandlers = new Dictionary<string, Action>();
        /// <summary>
        /// This is static, so only one ToolClick handler is ever attached. Later calls only add or
        /// replace entries in ClickHandlers.
        /// </summary>
        private static bool _handlerWired;

        /// <returns>true once the entry is there</returns>
        public static bool TryInject(string buttonKey, string caption, string[] popupCandidates, Action onClick)
        {
            try
            {
                Form main = Shared.FindMainForm();
                if (main == null)
                    return false;

                PropertyInfo pi = main.GetType().GetProperty("tmMainMenu",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                UltraToolbarsManager manager = pi == null
                    ? null
                    : pi.GetValue(main, null) as UltraToolbarsManager;
                if (manager == null)
                    return false;

                // The action is stored before the existence check, so on re-login the existing
                // button runs the newest callback.
                ClickHandlers[buttonKey] = onClick;
                if (!_handlerWired)
                {
                    manager.ToolClick += delegate(object s, ToolClickEventArgs e)
                    {
                        Action action;
                        if (e.Tool != null && ClickHandlers.TryGetValue(e.Tool.Key, out action))
                            action();
                    };
                    _handlerWired = true;
                }

                // Each key is added at most once, so repeated timer ticks or logins do not produce
                // duplicate entries.
                if (manager.Tools.Exists(buttonKey))
                    return true; // already there, e.g. re-login

                // find the native "Tools" popup - English and a few other
                PopupMenuTool toolsMenu = null;
                StringBuilder seen = new StringBuilder();
                foreach (ToolBase tool in manager.Tools)
                {
                    PopupMenuTool popup = tool as PopupMenuTool;
                    if (popup == null)
                        continue;
                    // the popup's resolved caption, without its mnemonic
                    string popupCaption = (popup.CaptionResolved ?? "").Replace("&", "").Trim().ToLowerInvariant();
                    // These captions are only used in the fallback log line, to show which popups
                    // existed.
                    seen.Append(" '" + popupCaption + "'");
                    // The first matching popup wins, in the manager's tool order.
                    if (toolsMenu == null && Array.IndexOf(popupCandidates, popupCaption) >= 0)
                        toolsMenu = popup;
                }

                ButtonTool addedButton = new ButtonTool(buttonKey);
                addedButton.SharedProps.Caption = caption;
                // The button is registered with the manager before placement, because AddTool
                // refers to it by key.
                manager.Tools.Add(addedButton);

                if (toolsMenu != null)
                {
                    toolsMenu.Tools.AddTool(buttonKey);
                    Shared.Log("Menu: added \"" + caption + "\" to the native '"
                               + toolsMenu.CaptionResolved + "' menu.");
                    return true;
                }

                // only when there is no Tools popup at all may RALSAVEL Center stand alone
                foreach (UltraToolbar bar in manager.Toolbars)
                {
                    if (bar.IsMainMenuBar)
                    {
                        bar.Tools.AddTool(buttonKey);
                        Shared.Log("Menu: no Tools popup found (popups:" + seen
                                   + "), added \"" + caption + "\" to the main menu bar.");
                        return true;
                    }
                }
                // The unplaced button is taken out again, so a later tick places it once the menu
                // is built.
                manager.Tools.Remove(addedButton);
                Shared.Log("Menu: neither a Tools popup nor the main menu bar was found.");
                return false;
            }
            catch (Exception ex)
            {
                Shared.Log("Menu injection failed: " + ex.Message);
                return false;
            }
        }
    }
}
