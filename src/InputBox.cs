/*
 * Shows a fixed-size dialog centred on the screen, with a prompt, a text box prefilled with
 * defaultText, and OK and Cancel buttons. Input is read after ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickLaunchSidebarPanel {
	/// <summary>
	/// A small dialog that asks for one line of text. Input holds what was typed.
	/// </summary>
	public class InputBox : Form {
		private TextBox inputText;

		public InputBox(string title, string prompt, string defaultText){
			Text = title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = false;
			MaximizeBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(300, 90);

			Label promptLabel = new Label();
			promptLabel.Text = prompt;
			promptLabel.SetBounds(10, 10, 280, 16);

			inputText = new TextBox();
			inputText.Text = defaultText;
			inputText.SetBounds(10, 30, 280, 20);

			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.SetBounds(134, 60, 75, 23);

			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds(215, 60, 75, 23);

			Controls.AddRange(new Control[] { promptLabel, inputText, ok, cancel });
			// Enter closes the dialog through OK and Escape through Cancel, with the DialogResult
			// each button carries.
			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>
		/// Returns the box's current text whichever button closed the dialog, so it holds text even
		/// after Cancel.
		/// </summary>
		public string Input {
			get { return inputText.Text; }
		}
	}
}
