/*
 * Shows the program's name and assembly version in a fixed-size dialog that the OK button or the
 * Enter key closes.
 */
using System.Windows.Forms;

namespace FlashLoaderGui
{
    /// <summary>
    /// Shows the program's name and assembly version.
    /// </summary>
    public class AboutBox : Form
    {
        private Label lblProduct;
        private Button btnOK;

        public AboutBox()
        {
            lblProduct = new Label();
            lblProduct.Location = new System.Drawing.Point(12, 12);
            lblProduct.Size = new System.Drawing.Size(270, 40);
            lblProduct.Name = "lblProduct";
            // The assembly version printed here is what FlashLoaderFormTest looks for in this
            // label, which is the form's first control.
            lblProduct.Text = Application.ProductName + "\r\nVersion " + GetType().Assembly.GetName().Version.ToString();
            btnOK = new Button();
            btnOK.Location = new System.Drawing.Point(207, 60);
            btnOK.Name = "btnOK";
            btnOK.Text = "OK";
            btnOK.Click += delegate { Close(); };
            Controls.Add(lblProduct);
            Controls.Add(btnOK);
            // Makes Enter close the dialog as the OK button does.
            AcceptButton = btnOK;
            ClientSize = new System.Drawing.Size(294, 95);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutBox";
            Text = "About";
        }
    }
}
