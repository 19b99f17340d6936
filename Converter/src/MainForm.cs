/*
 * Runs a conversion from this window: the user picks a product, its data folder and a target file,
 * and Convert builds an importer and map data for that product and hands both to a single
 * ReturnConverter. The conversion runs synchronously on the UI thread. Each StatusChange event
 * updates the status line and pumps pending window messages, so a Cancel click can be handled
 * mid-run. While a run is in progress, Convert is disabled and Cancel is shown, and the finally
 * block puts both back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ConverterUtil;
using Importer;

namespace Converter
{
    /// <summary>
    /// The converter's window: a source product, its data folder and a target file, a Convert
    /// button, a status line and, while converting, a Cancel button.
    /// </summary>
    public class MainForm : Form
    {
        #region Controls

        private ComboBox productList = new ComboBox { Name = "productList", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(110, 12), Width = 300 };
        private TextBox sourceFolder = new TextBox { Name = "sourceFolder", Location = new Point(110, 42), Width = 300 };
        private Button browseButton = new Button { Name = "browseButton", Text = "Browse...", Location = new Point(420, 40) };
        private TextBox targetFile = new TextBox { Name = "targetFile", Location = new Point(110, 72), Width = 300 };
        private Button convertButton = new Button { Name = "convertButton", Text = "Convert", Location = new Point(110, 104) };
        private Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Location = new Point(200, 104), Visible = false };
        private Label statusLine = new Label { Name = "statusLine", Location = new Point(12, 140), Width = 490 };

        #endregion

        /// <summary>
        /// One converter serves the form's whole lifetime, so its StatusChange handler is attached
        /// once, in the constructor.
        /// </summary>
        private ReturnConverter converter = new ReturnConverter();

        public MainForm()
        {
            Text = "Converter";
            ClientSize = new Size(510, 170);
            Controls.Add(new Label { Text = "Product:", Location = new Point(12, 15), AutoSize = true });
            Controls.Add(new Label { Text = "Source folder:", Location = new Point(12, 45), AutoSize = true });
            Controls.Add(new Label { Text = "Target file:", Location = new Point(12, 75), AutoSize = true });
            Controls.AddRange(new Control[] { productList, sourceFolder, browseButton, targetFile, convertButton, cancelButton, statusLine });

            productList.Items.AddRange(Util.GetProductNames().ToArray());
            // Preselects the first product so productList.Text is never empty on a first Convert;
            // an empty product list makes this assignment throw.
            productList.SelectedIndex = 0;

            browseButton.Click += browseButton_Click;
            convertButton.Click += convertButton_Click;
            cancelButton.Click += cancelButton_Click;
            converter.StatusChange += converter_StatusChange;
        }

        #region Event handlers

        private void browseButton_Click(object sender, EventArgs e)
        {
            // A null result leaves the folder box as it was.
            string folder = Util.PromptUserForProductInstallFolder(Util.GetProductbyName(productList.Text));
            if (folder != null)
            {
                sourceFolder.Text = folder;
            }
        }

        private void convertButton_Click(object sender, EventArgs e)
        {
            // EvlaVo's loader ignores a folder it cannot read, so an empty box is told of here.
            if (string.IsNullOrWhiteSpace(sourceFolder.Text))
            {
                MessageBox.Show("Choose the " + productList.Text + " data folder.", "Converter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            IImporter importer;
            MapData mapData;
            // The importer and map data are both built before any control changes, so a failure in
            // either only shows its message and leaves the window ready for another try.
            try
            {
                importer = ReturnConverter.GetImporter(productList.Text, sourceFolder.Text);
                mapData = ReturnConverter.GetMapData(productList.Text);
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, "Converter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Disabling Convert stops a click that DoEvents delivers during the run from starting
            // a second, nested conversion.
            convertButton.Enabled = false;
            cancelButton.Visible = true;
            try
            {
                converter.ConvertAllReturns(importer, mapData, targetFile.Text);
            }
            finally
            {
                // Runs even when ConvertAllReturns throws; the exception still propagates after
                // the buttons are restored.
                cancelButton.Visible = false;
                convertButton.Enabled = true;
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Clearing Converting is all Cancel does; this handler only runs during a conversion
            // because converter_StatusChange pumps messages.
            converter.Converting = false;
        }

        /// <summary>
        /// Shows the status and lets the window go on processing its messages (Cancel among them)
        /// while ConvertAllReturns runs.
        /// </summary>
        private void converter_StatusChange(object sender, ConverterStatus status)
        {
            statusLine.Text = status.Status;
            // Without this call the window would neither repaint the status nor see a Cancel click
            // until the conversion returned.
            Application.DoEvents();
        }

        #endregion
    }
}
