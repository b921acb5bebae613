/*
 * Lays out a page body with an image docked down the left and a large bold title above a text
 * block to its right; the properties pass straight through to those controls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Gui.Wizard
{
    /// <summary>
    /// A welcome or closing page body: an image down the left, a title and a text.
    /// </summary>
    public class InfoPage : UserControl
    {
        private PictureBox picImage;
        private Label lblTitle;
        private Label lblText;

        public InfoPage()
        {
            InitializeComponent();
        }

        public Image Image
        {
            get { return picImage.Image; }
            set { picImage.Image = value; }
        }

        public string PageTitle
        {
            get { return lblTitle.Text; }
            set { lblTitle.Text = value; }
        }

        public string PageText
        {
            get { return lblText.Text; }
            set { lblText.Text = value; }
        }

        /// <summary>
        /// Both labels have fixed sizes, so text longer than their boxes is cut off.
        /// </summary>
        private void InitializeComponent()
        {
            this.picImage = new System.Windows.Forms.PictureBox();
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // picImage
            // 
            this.picImage.Dock = System.Windows.Forms.DockStyle.Left;
            this.picImage.Name = "picImage";
            this.picImage.Size = new System.Drawing.Size(164, 219);
            // 
            // lblTitle
            // 
            this.lblTitle.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Location = new System.Drawing.Point(172, 16);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(260, 100);
            // 
            // lblText
            // 
            this.lblText.Location = new System.Drawing.Point(172, 120);
            this.lblText.Name = "lblText";
            this.lblText.Size = new System.Drawing.Size(260, 90);
            // 
            // InfoPage
            // 
            this.Controls.Add(this.lblText);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.picImage);
            this.Name = "InfoPage";
            this.Size = new System.Drawing.Size(442, 219);
            this.ResumeLayout(false);
        }
    }
}
