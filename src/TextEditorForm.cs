/*
 * Shows a resizable multiline editor seeded with text and exposes the edited text through Value.
 * OK and Ctrl+Enter close with an OK result, while Cancel or Esc close with Cancel. The two-row
 * table gives the box all spare height above a fixed 46-pixel button bar.
 */
namespace Keykey.Forms;

/// <summary>Small multiline editor for free-form inputs (symbols / emoji). Esc/Cancel discards.</summary>
[System.ComponentModel.DesignerCategory("Code")]
public sealed class TextEditorForm : Form {
	readonly TextBox _box = new() {
		Multiline = true, AcceptsReturn = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
		Font = new System.Drawing.Font("Segoe UI", 10F),
	};
	public string Value => _box.Text;

	public TextEditorForm(string title, string text) {
		Text = title;
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		Size = new(520, 360); MinimumSize = new(320, 220);
		// Lets the form's KeyDown see keys typed in the box; that handler suppresses Enter so
		// Ctrl+Enter closes instead of adding a line.
		KeyPreview = true;
		// Collapses CRLF first so existing pairs don't become CR CR LF, then expands every LF:
		// "a\r\nb\nc" becomes "a\r\nb\r\nc".
		_box.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");

		var ok = new Button { Text = "OK", Size = new(80, 28), DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "Cancel", Size = new(80, 28), DialogResult = DialogResult.Cancel };
		var bar = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Padding = new(8), Dock = DockStyle.Fill };
		bar.Controls.Add(cancel);
		bar.Controls.Add(ok);
		var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
		_box.Dock = DockStyle.Fill;
		root.Controls.Add(_box, 0, 0);
		root.Controls.Add(bar, 0, 1);
		Controls.Add(root);
		CancelButton = cancel;

		// Ctrl+Enter accepts.
		KeyDown += delegate(object? _, KeyEventArgs e) { if (e.Control && e.KeyCode == Keys.Enter) { DialogResult = DialogResult.OK; e.SuppressKeyPress = true; } };
		Shown += delegate(object? _, EventArgs _){ _box.SelectionStart = _box.TextLength; _box.SelectionLength = 0; };
	}
}
