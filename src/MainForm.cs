/*
 * Shows the session's account table in an editable grid, tracks unsaved changes, and saves,
 * imports and exports it as CSV, plain or password-protected. The table is bound through a
 * BindingSource so the search box can filter rows without touching the data. Table events stamp
 * Created and Modified and set a dirty flag, which Save clears and closing checks. A suppress flag
 * stops those handlers while the code writes to the table itself. Grid events mask passwords,
 * shorten multi-line cells to their first line and open a dialog editor on double-click.
 */
using System.Data;
using Keykey.Models;
using Keykey.Services;

namespace Keykey.Forms;

[System.ComponentModel.DesignerCategory("Code")]
public sealed class MainForm : Form
{
    private const string FileFilter = "Protected CSV (*.csv)|*.csv|All files (*.*)|*.*";

    /// <summary>
    /// Supplies both the bound table and the password used when saving.
    /// </summary>
    private readonly Session _session;
    private readonly DataTable _table;
    private readonly BindingSource _bs = new();
    private readonly DataGridView _grid = new();
    private readonly TextBox _search = new() { Width = 260, Margin = new Padding(24, 5, 3, 3) };

    /// <summary>
    /// Set by any column change, row deletion or import that adds rows; cleared only by a
    /// successful save; checked when the form closes.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// While true, the ColumnChanged handler does nothing, so the code can write Modified or import
    /// rows without restamping or marking dirty.
    /// </summary>
    private bool _suppress;
    private bool _showpass;

    public MainForm(Session session)
    {
        // Takes the icon of the running executable, falls back to the first command-line argument
        // as the path, and keeps the default icon if extraction yields null.
        Icon = Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? Environment.GetCommandLineArgs()[0]) ?? Icon;
        _session = session;
        _table = session.Table;

        Text = "Keykey";
        Size = new Size(1250, 650);
        StartPosition = FormStartPosition.CenterScreen;

        var saveButton = new Button { Text = "Save", AutoSize = true };
        var importButton = new Button { Text = "Import", AutoSize = true };
        var exportButton = new Button { Text = "Export", AutoSize = true };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(8) };
        var toggle = new Button { Text = "ShowPass", AutoSize = true };
        // EndEdit commits a pending cell edit first; Invalidate repaints so CellFormatting runs
        // again with the new masking state.
        toggle.Click += delegate { _grid.EndEdit(); _showpass = !_showpass; toggle.Text = _showpass ? "HidePass" : "ShowPass"; _grid.Invalidate(); };
        bar.Controls.AddRange([saveButton, importButton, exportButton, toggle, _search]);

        // multi-line columns show their first line; double-click opens the editor
        _grid.AllowUserToAddRows = true;
        _grid.AllowUserToDeleteRows = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Columns are generated from the table when binding completes, so read-only flags and
        // widths can only be set here.
        _grid.DataBindingComplete += delegate
        {
            if (_grid.Columns["Created"] is { } c)
            {
                // Created and Modified are written by the table handlers, not typed in.
                c.ReadOnly = true;
            }

            if (_grid.Columns["Modified"] is { } m)
            {
                m.ReadOnly = true;
            }

            // proportional widths; MinimumWidth keeps them usable with a horizontal scrollbar
            var widths = new Dictionary<string, float>
            {
                [nameof(Account.Service)] = 100, ["URL"] = 140, [nameof(Account.Who)] = 80,
                [nameof(Account.Username)] = 100, [nameof(Account.Email)] = 130, [nameof(Account.Password)] = 90,
                [nameof(Account.Security)] = 110, [nameof(Account.Note)] = 200, ["Created"] = 110, ["Modified"] = 110,
            };
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                col.MinimumWidth = 60;
                if (widths.TryGetValue(col.Name, out float w))
                {
                    // Weights are relative: Note at 200 gets two and a half times the width of Who
                    // at 80.
                    col.FillWeight = w;
                }
            }
        };

        _bs.DataSource = _table;
        // Binding through _bs rather than the table directly is what lets ApplyFilter set a row
        // filter.
        _grid.DataSource = _bs;
        _grid.CellFormatting += delegate (object? _, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells, non-strings and empty strings keep their default display, so an empty
            // password shows as blank, not bullets.
            if (e.ColumnIndex < 0 || e.Value is not string s || s.Length == 0)
            {
                return;
            }

            string col = _grid.Columns[e.ColumnIndex].Name;
            if (col == nameof(Account.Password) && !_showpass)
            {
                // Always eight bullets, so the mask does not reveal the password's length.
                e.Value = new string('•', 8);
                e.FormattingApplied = true;
                return;
            }

            if (KeyColumns.Contains(col))
            {
                // For "line1\r\nline2", nl is 5 and the cell shows "line1 …".
                int nl = s.IndexOfAny(['\r', '\n']);
                if (nl >= 0)
                {
                    e.Value = s[..nl] + " …"; // show only the first line
                    e.FormattingApplied = true;
                }
            }
        };
        _grid.EditingControlShowing += delegate (object? _, DataGridViewEditingControlShowingEventArgs e)
        {
            // show the real value in the inline editor, not the masked password or the shortened first line
            if (_grid.CurrentCell is { } c && KeyColumns.Contains(_grid.Columns[c.ColumnIndex].Name) && e.Control is TextBox tb)
            {
                // Without this the editor would start from the formatted value, and saving it
                // would overwrite the real text with bullets or the shortened line.
                tb.Text = c.Value as string ?? "";
            }
        };

        _grid.ShowCellToolTips = true;
        _grid.CellToolTipTextNeeded += delegate (object? _, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            string col = _grid.Columns[e.ColumnIndex].Name;
            // Only multi-line key columns get a tooltip, and the password never does while masked.
            if (!KeyColumns.Contains(col) || (col == nameof(Account.Password) && !_showpass))
            {
                return;
            }

            if (_grid[e.ColumnIndex, e.RowIndex].Value is string s && s.Contains('\n'))
            {
                e.ToolTipText = s; // full content on hover (hidden for masked passwords)
            }
        };

        _grid.CellDoubleClick += delegate (object? _, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            var col = _grid.Columns[e.ColumnIndex];
            if (!KeyColumns.Contains(col.Name))
            {
                return;
            }

            // Committing any inline edit first makes cell.Value the current text given to the
            // editor.
            _grid.EndEdit();
            var cell = _grid[e.ColumnIndex, e.RowIndex];
            string current = Convert.ToString(cell.Value) ?? "";
            using var editor = new TextEditorForm("Edit " + col.Name, current);
            if (editor.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // Line breaks on both sides are normalized to "\n" before comparing, so CRLF alone
            // does not count as a change.
            string updated = editor.Value.Replace("\r\n", "\n");
            if (updated != current.Replace("\r\n", "\n"))
            {
                // The value goes to the bound row, where the ColumnChanged handler marks the data
                // dirty and stamps Modified.
                cell.Value = updated;
            } // unchanged → no edit, no Modified bump
        };

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The button bar sizes to its content and the grid takes all remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        bar.Dock = DockStyle.Fill; bar.Margin = Padding.Empty;
        _grid.Dock = DockStyle.Fill; _grid.Margin = Padding.Empty;
        layout.Controls.Add(bar, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        Controls.Add(layout);

        // stamp dates and track changes
        _table.TableNewRow += delegate (object? _, DataTableNewRowEventArgs e)
        {
            string now = Now();
            e.Row["Created"] = now;
            e.Row["Modified"] = now;
        };

        _table.ColumnChanged += delegate (object? _, DataColumnChangeEventArgs e)
        {
            if (_suppress)
            {
                return;
            }

            // Any change, including to the date columns, marks the data dirty before the date
            // columns are excluded from restamping.
            _dirty = true;
            string col = e.Column.ColumnName;
            if (col is "Created" or "Modified")
            {
                return;
            }

            // Writing Modified raises ColumnChanged again; the flag makes that nested call return
            // at once instead of recursing.
            _suppress = true;
            try { e.Row["Modified"] = Now(); }
            finally { _suppress = false; }
        };
        _table.RowDeleted += delegate { _dirty = true; };

        saveButton.Click += delegate { if (SaveData()) { MessageBox.Show(this, "Saved.", "Keykey"); } };
        importButton.Click += delegate { ImportData(); };
        exportButton.Click += delegate { ExportData(); };
        _search.TextChanged += delegate { ApplyFilter(); };

        FormClosing += delegate (object? _, FormClosingEventArgs e)
        {
            if (!_dirty)
            {
                return;
            }

            var answer = MessageBox.Show(this, "Save changes before closing?", "Keykey", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Yes closes only if saving succeeds; a failed save or Cancel keeps the form open,
            // while No closes and discards changes.
            if (answer == DialogResult.Cancel || (answer == DialogResult.Yes && !SaveData()))
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>
    /// Uses the CSV service's date format so stamps match the dates written to and read from files.
    /// </summary>
    private static string Now() => CsvService.FormatDate(DateTime.Now);

    private void CommitEdits()
    {
        // The grid pushes the open editor's text into the row first, then the BindingSource ends
        // the row edit so the table holds it before it is read.
        _grid.EndEdit();
        _bs.EndEdit();
    }

    private bool SaveData()
    {
        try
        {
            CommitEdits();
            VaultService.Save(_table, _session.Password);
            // Runs only after a successful write, resetting row states and removing deleted rows;
            // any exception leaves _dirty set and returns false.
            _table.AcceptChanges();
            _dirty = false;
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save: " + ex.Message, "Keykey", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Every CSV column except the two date stamps; used for duplicate keys, multi-line display and
    /// the double-click editor.
    /// </summary>
    private static readonly string[] KeyColumns = CsvService.Columns.Where(c => c is not ("Created" or "Modified")).ToArray();

    /// <summary>
    /// Values are joined with the unit separator so neighbouring fields cannot run together; " Mail
    /// " and "mail" give the same key part, while passwords "Abc" and "abc" differ.
    /// </summary>
    private static string RowKey(DataRow r) =>
        // password compared as-is; the rest trims + ignores case
        string.Join("\x1f", KeyColumns.Select(c => c == nameof(Account.Password)
            ? Convert.ToString(r[c]) ?? ""
            : (Convert.ToString(r[c]) ?? "").Trim().ToUpperInvariant()));

    private void ImportData()
    {
        using var dialog = new OpenFileDialog { Filter = "Keykey & CSV files (*.kky;*.csv)|*.kky;*.csv|All files (*.*)|*.*", Title = "Import CSV (plain or protected)" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Bytes are read first so the encryption check can run before any text decoding.
            byte[] raw = File.ReadAllBytes(dialog.FileName);
            string text;
            if (CryptoService.IsEncrypted(raw))
            {
                using var prompt = new PasswordPrompt("Import", "Password for this file:", false);
                if (prompt.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                text = CryptoService.Decrypt(raw, "", prompt.Password);
            }
            else
            {
                text = File.ReadAllText(dialog.FileName); // plain CSV is also accepted
            }

            // Commits pending edits so the duplicate check sees the table as the user last typed
            // it.
            CommitEdits();
            var incoming = CsvService.Parse(text);
            string now = Now();
            var existing = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataRow r in _table.Rows)
            {
                // Fields of a deleted row cannot be read, so deleted rows are left out and an
                // identical imported row is added again.
                if (r.RowState != DataRowState.Deleted)
                {
                    existing.Add(RowKey(r));
                }
            }

            int added = 0, skipped = 0;
            _suppress = true;
            try
            {
                foreach (DataRow r in incoming.Rows)
                {
                    // Adding each incoming key to the same set also skips repeats within the
                    // imported file: a row present twice is added once and counted once as
                    // skipped.
                    if (!existing.Add(RowKey(r)))
                    {
                        skipped++; // same entry already in the table
                        continue;
                    }

                    // keep imported row dates; stamp the missing ones
                    if (string.IsNullOrEmpty(Convert.ToString(r["Created"])))
                    {
                        r["Created"] = now;
                    }

                    if (string.IsNullOrEmpty(Convert.ToString(r["Modified"])))
                    {
                        r["Modified"] = now;
                    }

                    // Copies the row's values and state into the table while _suppress keeps the
                    // change handler from restamping Modified.
                    _table.ImportRow(r);
                    added++;
                }
            }
            finally
            {
                _suppress = false;
            }

            if (added > 0)
            {
                // Dirty is set from the count, since the change handler was suppressed during the
                // loop.
                _dirty = true;
            }

            MessageBox.Show(this, $"Imported {added} row(s), skipped {skipped} duplicate(s).{(added > 0 ? " Click Save to keep them." : "")}", "Keykey");
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or InvalidDataException)
        {
            MessageBox.Show(this, "Wrong password, or the file is damaged.", "Keykey");
        }
        catch (IOException ex)
        {
            MessageBox.Show(this, "Could not read the file (is it open in Excel?): " + ex.Message, "Keykey");
        }
    }

    private void ExportData()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Export CSV",
            Filter = "Protected CSV (password)|*.kky|Plain CSV (no encryption)|*.csv",
            FilterIndex = 1,
            FileName = "keykey-export.kky",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // FilterIndex is one-based, so 2 is the plain CSV entry.
        bool plain = dialog.FilterIndex == 2;
        try
        {
            CommitEdits();
            if (plain)
            {
                // No is the default button, so pressing Enter cancels the unencrypted export.
                var answer = MessageBox.Show(this, "This file will NOT be encrypted, and all passwords will be readable by anyone who opens it.\n\nExport anyway?", "Keykey", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes)
                {
                    return;
                }

                // Written as UTF-8 with a byte-order mark.
                File.WriteAllText(dialog.FileName, CsvService.Write(_table), new System.Text.UTF8Encoding(true));
            }
            else
            {
                // The password is asked twice for confirmation; cancelling returns before anything
                // is written.
                using var prompt = new PasswordPrompt("Export", "Choose a password for the file:", confirm: true);
                if (prompt.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                File.WriteAllBytes(dialog.FileName, CryptoService.Encrypt(CsvService.Write(_table), "", prompt.Password));
            }

            MessageBox.Show(this, "Exported.", "Keykey");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not export: " + ex.Message, "Keykey", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ApplyFilter()
    {
        string search = _search.Text.Trim();
        if (search.Length == 0)
        {
            // An empty or whitespace-only search shows all rows again.
            _bs.RemoveFilter();
            return;
        }

        // escape LIKE wildcards so the search text is taken literally
        string escaped = search.Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]");
        // Matches rows where any column except Password contains the text, so a search never
        // reveals which row holds a password.
        _bs.Filter = string.Join(" OR ", CsvService.Columns.Where(c => c != nameof(Account.Password)).Select(c => $"[{c}] LIKE '%{escaped}%'"));
    }
}
