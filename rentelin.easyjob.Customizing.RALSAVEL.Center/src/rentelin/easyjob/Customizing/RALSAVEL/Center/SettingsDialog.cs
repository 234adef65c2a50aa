/*
 * Shows a plugin's own settings panel in a modal window with Close, Save and Undo buttons. The
 * constructor places the given panel in a scrolling body and sizes the window to fit it on the
 * current screen. When canManage is false, the panel and the Save and Undo buttons are disabled.
 * Save passes the plugin and panel to PluginCatalog.SaveSettings, and Undo has
 * PluginCatalog.ReloadSettings refill the panel. Both report in the status label and log failures
 * through Shared.Log.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace rentelin.easyjob.Customizing.RALSAVEL.Center
{
    /// <summary>Modal window that shows a plugin's own settings panel.</summary>
    internal sealed class SettingsDialog : Form
    {
        private readonly InstalledPlugin _plugin;
        private readonly UserControl _panel;
        private readonly Label _info;

        public SettingsDialog(InstalledPlugin plugin, UserControl panel, bool canManage)
        {
            _plugin = plugin;
            _panel = panel;

            Text = plugin.DisplayName + " - settings";
            Icon icon = Shared.AppIcon(32);
            if (icon != null)
            {
                Icon = icon;
            }
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;

            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.AutoScroll = true;
            panel.Location = new Point(12, 12);
            // Disabling the hosted panel disables every input inside it, which makes the whole
            // panel read only.
            panel.Enabled = canManage;
            body.Controls.Add(panel);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 46;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Padding = new Padding(8, 9, 8, 0);

            Button close = new Button();
            close.Text = "Close";
            close.Width = 90;
            close.DialogResult = DialogResult.Cancel;

            Button save = new Button();
            save.Text = "Save";
            save.Width = 90;
            save.Enabled = canManage;
            save.Click += delegate { Save(); };

            Button undo = new Button();
            undo.Text = "Undo changes";
            undo.Width = 110;
            undo.Enabled = canManage;
            undo.Click += delegate { Undo(); };

            _info = new Label();
            _info.AutoSize = true;
            _info.ForeColor = Color.DimGray;
            _info.Margin = new Padding(3, 7, 14, 0);
            _info.Text = canManage
                             ? "Shared by every easyjob user."
                             : "Read only: needs easyjob admin or the Program Settings right.";

            // With right-to-left flow, the first control added sits at the far right, so the strip
            // reads: label, Undo, Save, Close.
            buttons.Controls.Add(close);
            buttons.Controls.Add(save);
            buttons.Controls.Add(undo);
            buttons.Controls.Add(_info);

            Controls.Add(body);
            Controls.Add(buttons);
            // Keeping the filled body at the front of the z-order makes the bottom strip dock
            // first, so the body fills only the space above it.
            body.BringToFront();
            CancelButton = close;

            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // A 400x250 panel gives max(560,440)=560 by max(300,340)=340, then each side is capped
            // at the cursor's screen working area minus 80.
            ClientSize = new Size(Math.Min(Math.Max(560, panel.Width + 40), work.Width - 80),
                                  Math.Min(Math.Max(300, panel.Height + 90), work.Height - 80));
        }

        private void Save()
        {
            try
            {
                // A null or empty return means success, and any other text is a message to show
                // the user.
                string problem = PluginCatalog.SaveSettings(_plugin, _panel);
                if (String.IsNullOrEmpty(problem))
                {
                    _info.Text = "Saved at " + DateTime.Now.ToString("HH:mm") + ".";
                    Shared.Log("Settings saved for " + _plugin.Id + ".");
                }
                else
                {
                    MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Shared.Log("SaveSettings failed for " + _plugin.Id + ": " + ex);
                MessageBox.Show(this, "The settings could not be saved:\n\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Undo()
        {
            try
            {
                PluginCatalog.ReloadSettings(_plugin, _panel);
                _info.Text = "Changes undone.";
            }
            catch (Exception ex)
            {
                Shared.Log("ReloadSettings failed for " + _plugin.Id + ": " + ex);
                // A failed reload may leave the panel holding partly reloaded values, so the error
                // is shown in the label.
                _info.Text = "The saved settings could not be loaded: " + ex.Message;
            }
        }
    }
}
