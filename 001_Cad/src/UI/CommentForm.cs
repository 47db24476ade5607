/*
 * Shows a modal prompt with a label, a single-line text box and OK/Cancel buttons, then hands back
 * the typed text; the caller checks the dialog result and reads CommentText. DialogOwner.Attach
 * makes the host's main window the owner once the form is shown, if no owner was set.
 */
using System.Windows.Forms;

namespace PdmAddin.UI
{
    public class CommentForm : Form
    {
        private readonly TextBox _textBox = new TextBox();
        /// <summary>
        /// Returns the text exactly as typed, untrimmed, and is still readable after the dialog
        /// closes.
        /// </summary>
        public string CommentText => _textBox.Text;

        public CommentForm(string prompt, string title, string defaultText = "")
        {
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = title;
            Width = 380;
            Height = 190;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            DialogOwner.Attach(this);

            ShowInTaskbar = true;

            var label = new Label { Text = prompt, Left = 15, Top = 15, Width = 340, Height = 50 };

            _textBox.Left = 15;
            _textBox.Top = 70;
            _textBox.Width = 340;
            // Prefills the box, so an untouched OK returns defaultText, which is empty unless one
            // is passed.
            _textBox.Text = defaultText;

            var ok = new Button { Text = "OK", Left = 195, Top = 105, Width = 80, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Отмена", Left = 280, Top = 105, Width = 80, DialogResult = DialogResult.Cancel };

            Controls.AddRange(new Control[] { label, _textBox, ok, cancel });
            // Enter triggers OK and Escape triggers Cancel; each button's DialogResult closes a
            // modal ShowDialog call without a click handler.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
