using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace rentelin.easyjob.Customizing.RALSAVEL.Center
{
    // ---------------------------------------------------------------------------
    // "What's new" for installed catalogue plugins whose version the user hasn't
    // acknowledged yet, shown in a modal WinForms dialog.
    //
    // Data:
    //   dbo.cuspemuPluginNotes      (PluginId, Version) -> Notes, Updated
    //       per-plugin changelog; never removed here
    //   dbo.cuspemuPluginNotesSeen  (IdUser, PluginId)  -> Version, SeenAt
    // ---------------------------------------------------------------------------
    internal static class WhatsNew
    {
        // Creates both tables when they are missing.
        private static void EnsureTables(SqlConnection conn)
        {
            using (var cmd = new SqlCommand(
                       "IF OBJECT_ID(N'dbo.cuspemuPluginNotes', N'U') IS NULL " +
                       "CREATE TABLE dbo.cuspemuPluginNotes (" +
                       "  PluginId nvarchar(100) NOT NULL, Version nvarchar(40) NOT NULL, " +
                       "  Notes nvarchar(max) NULL, " +
                       "  Updated datetime NOT NULL CONSTRAINT DF_cuspemuPluginNotes_Upd DEFAULT GETDATE(), " +
                       "  CONSTRAINT PK_cuspemuPluginNotes PRIMARY KEY (PluginId, Version)); " +
                       "IF OBJECT_ID(N'dbo.cuspemuPluginNotesSeen', N'U') IS NULL " +
                       "CREATE TABLE dbo.cuspemuPluginNotesSeen (" +
                       "  IdUser int NOT NULL, PluginId nvarchar(100) NOT NULL, Version nvarchar(40) NOT NULL, " +
                       "  SeenAt datetime NOT NULL CONSTRAINT DF_cuspemuPluginNotesSeen_Seen DEFAULT GETDATE(), " +
                       "  CONSTRAINT PK_cuspemuPluginNotesSeen PRIMARY KEY (IdUser, PluginId));", conn))
                cmd.ExecuteNonQuery();
        }

        // Backfill the per-plugin notes table from the release rows: copies notes
        // of plugin versions not yet recorded. Never removes anything.
        public static void SnapshotNotes(SqlConnection conn)
        {
            EnsureTables(conn);
            // Only plugin releases are copied; falls back to the unfiltered copy
            // on older schemas without the Kind column.
            const string copyMissingNotes =
                "IF OBJECT_ID(N'dbo.cuspemuRelease', N'U') IS NOT NULL INSERT INTO dbo.cuspemuPluginNotes (PluginId, Version, Notes) " +
                "SELECT r.PluginId, r.Version, r.Notes FROM dbo.cuspemuRelease r " +
                "WHERE r.Notes IS NOT NULL AND LEN(r.Notes) > 0 {0} " +
                "AND NOT EXISTS (SELECT 1 FROM dbo.cuspemuPluginNotes n WHERE n.PluginId = r.PluginId AND n.Version = r.Version)";
            // The first attempt filters to plugin releases; only a missing Kind column (error 207)
            // falls through to the unfiltered copy below. Any other failure is only logged.
            using (var cmd = new SqlCommand(string.Format(copyMissingNotes, "AND (r.Kind IS NULL OR r.Kind = 'plugin') "), conn))
            {
                try { cmd.ExecuteNonQuery(); return; }
                catch (SqlException ex) when (ex.Number != 207) { Shared.Log("What's-new snapshot failed: " + ex.Message); return; }
                catch (SqlException) { /* cuspemuRelease predates the Kind column */ }
            }
            // Same insert without the Kind filter. NOT EXISTS keeps it idempotent, so rows the
            // first attempt already copied are never duplicated.
            using (var cmd = new SqlCommand(string.Format(copyMissingNotes, ""), conn))
            {
                // A failure here is only logged, so sign-in continues with whatever notes the
                // table already holds.
                try { cmd.ExecuteNonQuery(); }
                catch (SqlException ex) { Shared.Log("What's-new snapshot failed: " + ex.Message); }
            }
        }

        // installed plugins the user hasn't acknowledged yet: a newer version than
        // the one they last acknowledged — kept only when we actually have notes
        // to show for the exact installed version. Plugins never seen before are
        // recorded as seen without being shown.
        public static List<Item> Unseen(SqlConnection conn, int idUser, List<InstalledPlugin> installed)
        {
            EnsureTables(conn);
            // Case-insensitive so a plugin id whose casing differs from the stored row still
            // matches its acknowledgement instead of being treated as first-seen.
            var acked = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("SELECT PluginId, Version FROM dbo.cuspemuPluginNotesSeen WHERE IdUser = @u", conn))
            {
                cmd.Parameters.AddWithValue("@u", idUser);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) acked[r.GetString(0)] = r.GetString(1);
            }
            var items = new List<Item>();
            foreach (var p in installed)
            {
                // Entries without an id or version cannot be keyed or compared, so they are
                // skipped and nothing is recorded for them.
                if (p == null || string.IsNullOrEmpty(p.Id) || string.IsNullOrEmpty(p.Version)) continue;
                string lastSeen;
                if (!acked.TryGetValue(p.Id, out lastSeen))
                {
                    // A first sighting records the installed version as the baseline. Only later
                    // upgrades past it are shown.
                    UpsertSeen(conn, idUser, p.Id, p.Version);   // first ever check: don't nag
                    continue;
                }
                // A downgrade, an equal version, or an unparseable installed version is skipped
                // and the stored version stays as it was. So a later reinstall of the acknowledged
                // version shows nothing.
                if (!IsNewerVersion(p.Version, lastSeen)) continue;
                string notes = NotesFor(conn, p.Id, p.Version);
                // With no notes for this exact version, it is acknowledged anyway. Notes added
                // later for that version are then never shown automatically, only through Recent.
                if (string.IsNullOrEmpty(notes)) { UpsertSeen(conn, idUser, p.Id, p.Version); continue; }
                // Shown items are not marked seen here. The caller must call MarkSeen, or they
                // reappear at the next check.
                items.Add(new Item { Id = p.Id, Name = p.DisplayName, Version = p.Version, Notes = notes });
            }
            return items;
        }

        // All installed plugins that have notes recorded for their *installed*
        // version — what the user manually asks to see again.
        public static List<Item> Recent(SqlConnection conn, List<InstalledPlugin> installed)
        {
            // Unlike Unseen, this ignores the seen table and writes nothing, so reopening notes
            // never changes acknowledgement state.
            EnsureTables(conn);
            var items = new List<Item>();
            foreach (var p in installed)
            {
                if (p == null || string.IsNullOrEmpty(p.Id) || string.IsNullOrEmpty(p.Version)) continue;
                var notes = NotesFor(conn, p.Id, p.Version);
                if (!string.IsNullOrEmpty(notes))
                    items.Add(new Item { Id = p.Id, Name = p.DisplayName, Version = p.Version, Notes = notes });
            }
            return items;
        }

        public static void MarkSeen(SqlConnection conn, int idUser, IEnumerable<Item> items)
        {
            // Each item costs one round trip. Versions are written as given, so marking an older
            // version seen moves the baseline back down.
            foreach (var it in items) UpsertSeen(conn, idUser, it.Id, it.Version);
        }

        private static string NotesFor(SqlConnection conn, string pluginId, string version)
        {
            using (var cmd = new SqlCommand("SELECT Notes FROM dbo.cuspemuPluginNotes WHERE PluginId = @p AND Version = @v", conn))
            {
                cmd.Parameters.AddWithValue("@p", pluginId);
                cmd.Parameters.AddWithValue("@v", version);
                var o = cmd.ExecuteScalar();
                // Both a missing row (null) and a NULL Notes column come back as null, so callers
                // can test for null or empty alone.
                return (o == null || o == DBNull.Value) ? null : (string)o;
            }
        }

        private static void UpsertSeen(SqlConnection conn, int idUser, string pluginId, string version)
        {
            // Update-then-insert in one batch. @@ROWCOUNT must be read right after the UPDATE.
            // Without a transaction, two concurrent calls for the same user and plugin can both
            // insert, and the second then fails on the primary key.
            using (var cmd = new SqlCommand(
                       "UPDATE dbo.cuspemuPluginNotesSeen SET Version = @v, SeenAt = GETDATE() WHERE IdUser = @u AND PluginId = @p; " +
                       "IF @@ROWCOUNT = 0 INSERT INTO dbo.cuspemuPluginNotesSeen (IdUser, PluginId, Version) VALUES (@u, @p, @v);", conn))
            {
                cmd.Parameters.AddWithValue("@u", idUser);
                cmd.Parameters.AddWithValue("@p", pluginId);
                cmd.Parameters.AddWithValue("@v", version);
                cmd.ExecuteNonQuery();
            }
        }

        private static bool IsNewerVersion(string candidate, string current)
        {
            // an unparseable candidate is never newer; an unparseable current
            // version counts as older (show once rather than skip)
            Version a, b;
            // Version.TryParse needs two to four numeric parts. "1" or "1.2-beta" fails, so such
            // installs are never reported as newer.
            if (!Version.TryParse((candidate ?? "").Trim(), out a)) return false;
            if (!Version.TryParse((current ?? "").Trim(), out b)) return true;
            // Comparison is numeric per part: 1.10 > 1.9. Missing parts count as lower, so 1.2 <
            // 1.2.0.
            return a > b;
        }

        internal sealed class Item
        {
            public string Id, Name, Version, Notes;
        }
    }

    // A RALSAVEL-styled, in-app release-notes window (modal): rendered Markdown-ish
    // notes per plugin with a highlighted header — no browser.
    internal sealed class WhatsNewDialog : Form
    {
        private readonly RichTextBox _rtb;
        private readonly List<WhatsNew.Item> _items;

        public WhatsNewDialog(List<WhatsNew.Item> items)
        {
            _items = items;
            Text = global::RALSAVEL.Licensing.RalsavelBrand.Apply("RALSAVEL - What's new");
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(600, 500);
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var caption = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Text = items == null || items.Count == 0
                        ? "No release notes yet."
                        : (items.Count == 1
                            ? global::RALSAVEL.Licensing.RalsavelBrand.Apply("A RALSAVEL plugin was updated - here's what's new:")
                            : global::RALSAVEL.Licensing.RalsavelBrand.Apply("Your RALSAVEL plugins were updated - here's what's new:"))
            };

            _rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            var ok = new Button { Text = "Got it", DialogResult = DialogResult.OK, AutoSize = true, Padding = new Padding(12, 3, 12, 3) };
            buttons.Controls.Add(ok);
            AcceptButton = ok;

            layout.Controls.Add(caption, 0, 0);
            layout.Controls.Add(_rtb, 0, 1);
            layout.Controls.Add(buttons, 0, 2);
            Controls.Add(layout);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Rendering in OnLoad runs after the handle exists, so selection fonts applied by
            // Append take effect.
            Render(_rtb, _items);
        }

        // Markdown-lite renderer: "## heading", "- item", **bold**, plain lines.
        private static void Render(RichTextBox rtb, List<WhatsNew.Item> items)
        {
            // These fonts are created on every render and disposed with the text box.
            Font normal = new Font("Segoe UI", 9f);
            Font bold = new Font("Segoe UI", 9f, FontStyle.Bold);
            Font italic = new Font("Segoe UI", 9f, FontStyle.Italic);
            Font head = new Font("Segoe UI", 12f, FontStyle.Bold);   // plugin name
            Font secHead = new Font("Segoe UI", 10f, FontStyle.Bold);            // "## Feature" sections
            rtb.Disposed += delegate { normal.Dispose(); bold.Dispose(); italic.Dispose(); head.Dispose(); secHead.Dispose(); };

            // Null or empty input gets a single line, matching the caption's empty-state text.
            if (items == null || items.Count == 0) { Append(rtb, "There are no release notes to show right now.", normal); return; }

            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // Falls back to the id when the plugin has no display name.
                Append(rtb, (it.Name ?? it.Id) + "   ", head);
                Append(rtb, "v" + it.Version + "\n", italic);
                RenderNotes(rtb, it.Notes, normal, bold, secHead);
                if (i < items.Count - 1) Append(rtb, "\n", normal);
            }
            // Resets the caret so the dialog opens scrolled to the first plugin rather than the
            // end of the appended text.
            rtb.SelectionStart = 0;
            rtb.ScrollToCaret();
        }

        // Render notes that may arrive as newline-separated markdown ("## Title")
        // OR as one flattened string — so breaks are reinstated before rendering
        // by splitting on "##"/"- " markers.
        private static void RenderNotes(RichTextBox rtb, string text, Font normal, Font bold, Font head)
        {
            // Re-breaks flattened notes. "Intro ## Fixes - a" becomes "Intro\n## Fixes - a" here,
            // and after the next line "Intro\n## Fixes\n- a". This needs whitespace on both sides
            // of the hashes, so "##Title" inside text stays inline.
            string t = System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\s+(#{2,3})\s+", "\n$1 ");
            // Any spaced hyphen becomes a bullet, so a sentence like "fast - and small" is also
            // split into a bullet.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\s-\s+", "\n- ");
            foreach (string raw in t.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                string line = raw.Trim();
                // Blank lines are kept as empty lines so paragraph spacing in the notes survives.
                if (line.Length == 0) { Append(rtb, "\n", normal); continue; }

                var hm = System.Text.RegularExpressions.Regex.Match(line, @"^#{2,3}\s+(.*)");
                if (hm.Success) { Append(rtb, hm.Groups[1].Value + "\n", head); continue; }

                // Accepts "*" bullets too. A line like "**Bold** text" is not a bullet, because
                // \s+ must follow the single star.
                var bm = System.Text.RegularExpressions.Regex.Match(line, @"^[-*]\s+(.*)");
                if (bm.Success) { Append(rtb, "   •  ", normal); AppendInline(rtb, bm.Groups[1].Value, normal, bold); Append(rtb, "\n", normal); continue; }

                AppendInline(rtb, line, normal, bold);
                Append(rtb, "\n", normal);
            }
        }

        // **bold** runs -> bold font, rest -> normal
        private static void AppendInline(RichTextBox rtb, string text, Font normal, Font bold)
        {
            bool isBold = false;
            foreach (string part in System.Text.RegularExpressions.Regex.Split(text, "(\\*\\*)"))
            {
                // Split with a capturing group keeps the "**" delimiters as parts, and each one
                // toggles bold. An unmatched "**" leaves the rest of the line bold. Each call
                // starts non-bold.
                if (part == "**") { isBold = !isBold; continue; }
                if (part.Length > 0) Append(rtb, part, isBold ? bold : normal);
            }
        }

        private static void Append(RichTextBox rtb, string text, Font font)
        {
            // Collapsing the selection at the end before setting SelectionFont makes the font
            // apply only to the text appended next.
            rtb.SelectionStart = rtb.TextLength;
            rtb.SelectionLength = 0;
            rtb.SelectionFont = font;
            rtb.AppendText(text);
        }
    }
}
