/*
 * Builds the dialog in code from one Settings instance: the constructor copies each stored value
 * into a control, stacks the controls as labelled rows and puts OK and Cancel under the last row;
 * the OK Click handler copies them back through the same instance.
 */
using System.Windows.Forms;

namespace Plugin.SpeechToText
{
    /// <summary>
    /// Settings dialog: shows the writable settings, OK saves them and closes, Cancel closes without saving.
    /// </summary>
    public class frmConfigure : Form
    {
        internal readonly TextBox txtApiKey = new TextBox { UseSystemPasswordChar = true };
        internal readonly ComboBox cmbLanguage = new ComboBox();
        internal readonly ComboBox cmbFormat = new ComboBox();
        internal readonly CheckBox chkPostProcessing = new CheckBox { Text = "Post-process the transcript" };
        internal readonly TextBox txtModel = new TextBox();
        internal readonly TextBox txtPrompt = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 80 };
        private readonly Settings settings = new Settings();
        /// <summary>
        /// Y position of the next row; AddRow advances it and the buttons use its final value, so
        /// all rows must come before them.
        /// </summary>
        private int top = 10;

        public frmConfigure()
        {
            Text = "Speech To Text settings";
            ClientSize = new System.Drawing.Size(460, 300);
            cmbLanguage.Items.AddRange(new object[] { "auto", "en", "de", "fr", "es" });
            cmbFormat.Items.AddRange(new object[] { "text", "json", "srt", "verbose_json", "vtt" });

            chkPostProcessing.Checked = settings.PostProcessing;
            AddRow("API key", txtApiKey, settings.ApiKey);
            // Default editable combo boxes show and save a value outside the list as typed.
            AddRow("Language (auto or a code)", cmbLanguage, settings.Language);
            AddRow("Format", cmbFormat, settings.Format);
            // Passing the check box its own caption keeps its text, and its state is set above
            // because AddRow only sets Text.
            AddRow("", chkPostProcessing, chkPostProcessing.Text);
            AddRow("Model", txtModel, settings.Model);
            AddRow("Prompt (%text% marks where the transcript goes)", txtPrompt, settings.Prompt);

            var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 290, Top = top };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 375, Top = top };
            btnOK.Click += (sender, e) => Save();
            Controls.AddRange(new Control[] { btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Label at x 10, 3 pixels lower; control at x 165, 285 wide, own height kept; then top
        /// moves by that height plus 8, so a 20-pixel control at top 10 leaves top at 38.
        /// </summary>
        private void AddRow(string label, Control control, string value)
        {
            control.Text = value;
            Controls.Add(new Label { Text = label, Left = 10, Top = top + 3, Width = 150, Height = control.Height });
            control.SetBounds(165, top, 285, control.Height);
            Controls.Add(control);
            top += control.Height + 8;
        }

        /// <summary>
        /// Writes the values through Settings; the API key setter stores it protected.
        /// </summary>
        private void Save()
        {
            settings.ApiKey = txtApiKey.Text;
            settings.Language = cmbLanguage.Text;
            settings.Format = cmbFormat.Text;
            settings.PostProcessing = chkPostProcessing.Checked;
            settings.Model = txtModel.Text;
            settings.Prompt = txtPrompt.Text;
        }
    }
}
