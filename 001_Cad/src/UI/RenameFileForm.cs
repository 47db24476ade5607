/*
 * Builds a fixed-size rename dialog top to bottom with a running vertical offset. It places an
 * optional red error label, then the name box with the fixed extension to its right. When
 * editProperties is set, two boxes for designation and title follow. Results are read from
 * BaseName, Designation and Title after the dialog closes with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PdmAddin.UI
{
    /// <summary>
    /// Новое имя файла без расширения (расширение показано и не меняется); для моделей —
    /// ещё «Обозначение» и «Наименование». Текст ошибки прошлой попытки показывается сверху.
    /// </summary>
    public class RenameFileForm : Form
    {
        private readonly TextBox _nameBox = new TextBox();
        private readonly TextBox _designationBox;
        private readonly TextBox _titleBox;
        private readonly string _designation;
        private readonly string _title;

        public string BaseName => _nameBox.Text.Trim();
        /// <summary>
        /// Without the property boxes the constructor values come back unchanged and untrimmed.
        /// </summary>
        public string Designation => _designationBox != null ? _designationBox.Text.Trim() : _designation;
        public string Title => _titleBox != null ? _titleBox.Text.Trim() : _title;

        public RenameFileForm(string baseName, string extension, bool editProperties, string designation, string title, string error)
        {
            _designation = designation;
            _title = title;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Переименовать";
            Width = 480;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            DialogOwner.Attach(this);

            int top = 12;
            if (!string.IsNullOrEmpty(error))
            {
                // The label is 62 pixels high plus a 6-pixel gap, hence top += 68.
                var errorLabel = new Label { Text = error, Left = 15, Top = top, Width = 440, Height = 62, ForeColor = Color.DarkRed };
                Controls.Add(errorLabel);
                top += 68;
            }

            Controls.Add(new Label { Text = "Новое имя файла:", Left = 15, Top = top, Width = 440, Height = 18 });
            top += 20;
            // The name box spans 15 to 375 and the extension label starts at 380 on the same row.
            _nameBox.SetBounds(15, top, 360, 20);
            _nameBox.Text = baseName;
            Controls.Add(_nameBox);
            Controls.Add(new Label { Text = extension, Left = 380, Top = top + 3, Width = 75, Height = 18 });
            top += 32;

            // Each field adds 50 to top: an 18-pixel caption, a box 20 below it, then spacing.
            if (editProperties)
            {
                _designationBox = AddField("Обозначение:", designation, ref top);
                _titleBox = AddField("Наименование:", title, ref top);
            }

            var ok = new Button { Text = "OK", Left = 290, Top = top + 4, Width = 80, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Отмена", Left = 375, Top = top + 4, Width = 80, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            // The height follows the last row: with no error and no properties top goes 12 → 32 →
            // 64, so the client area is 104 high; with both fields top ends at 164 and the height
            // is 204.
            ClientSize = new Size(ClientSize.Width, top + 40);
        }

        /// <summary>
        /// Adds a caption and a box below it at the current offset, advances top through the ref
        /// parameter and returns the box; a null value shows as empty.
        /// </summary>
        private TextBox AddField(string caption, string value, ref int top)
        {
            Controls.Add(new Label { Text = caption, Left = 15, Top = top, Width = 440, Height = 18 });
            var box = new TextBox { Left = 15, Top = top + 20, Width = 440, Text = value ?? "" };
            Controls.Add(box);
            top += 50;
            return box;
        }
    }
}
