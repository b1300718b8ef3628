/*
 * Builds a fixed-size modal dialog that asks for a password and, when confirm is true, a second
 * matching entry; the caller reads Password after an OK result. OK sets DialogResult only after
 * validation passes, so empty or mismatched input leaves the dialog open.
 */
using System.Diagnostics;

namespace Keykey.Forms;

/// <summary>
/// Modal password prompt. Closes with <see cref="DialogResult.OK"/> on OK;
/// the plaintext via <see cref="Password"/>.
/// </summary>
[System.ComponentModel.DesignerCategory("Code")]
public sealed class PasswordPrompt : Form {
	readonly TextBox _pw;
	readonly TextBox? _confirm;

	public string Password => _pw.Text;

	public PasswordPrompt(string title, string label, bool confirm = false) {
		_pw = new TextBox { UseSystemPasswordChar = true, Location = new(12, 34), Width = 300 };
		// Uses the running executable's icon, falling back to the first command-line argument when
		// MainModule has no path, and keeps the default icon if extraction yields null.
		Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule?.FileName
			?? Environment.GetCommandLineArgs()[0]) ?? Icon;
		Text = title; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;
		Controls.Add(new Label { Text = label, Location = new(12, 12), AutoSize = true });
		Controls.Add(_pw);
		// Top of the button row: 76 alone, or 132 below the confirm box; client height is y + 44,
		// so 120 or 176.
		var y = 76;
		if (confirm) {
			Controls.Add(new Label { Text = "Confirm password:", Location = new(12, 68), AutoSize = true });
			_confirm = new TextBox { UseSystemPasswordChar = true, Location = new(12, 90), Width = 300 };
			Controls.Add(_confirm);
			y = 132;
		}
		var ok = new Button { Text = "OK", Location = new(156, y), Size = new(75, 28) };
		var cancel = new Button { Text = "Cancel", Location = new(237, y), Size = new(75, 28), DialogResult = DialogResult.Cancel };
		Controls.AddRange([ok, cancel]);
		AcceptButton = ok; CancelButton = cancel; ClientSize = new(324, y + 44);
		ok.Click += (_, _) => {
			if (_pw.Text.Length == 0) { MessageBox.Show(this, "Enter a password.", Text); return; }
			if (_confirm is not null && _confirm.Text != _pw.Text) { MessageBox.Show(this, "The passwords don't match.", Text); return; }
			DialogResult = DialogResult.OK;
		};
	}
}
