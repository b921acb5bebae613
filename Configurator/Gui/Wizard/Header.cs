/*
 * Draws a white band docked to the top of its parent, with a bold title, a description and an
 * image on the right; the three properties read and write those controls directly.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Gui.Wizard
{
    /// <summary>
    /// The band at the top of a wizard page: a title, a description and an image.
    /// </summary>
    public class Header : UserControl
    {
        private Label lblTitle;
        private Label lblDescription;
        private PictureBox picImage;

        public Header()
        {
            InitializeComponent();
        }

        public string Title
        {
            get { return lblTitle.Text; }
            set { lblTitle.Text = value; }
        }

        public string Description
        {
            get { return lblDescription.Text; }
            set { lblDescription.Text = value; }
        }

        public Image Image
        {
            get { return picImage.Image; }
            set { picImage.Image = value; }
        }

        /// <summary>
        /// The description stretches with the band's width, while the image stays pinned to its
        /// right edge.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblDescription = new System.Windows.Forms.Label();
            this.picImage = new System.Windows.Forms.PictureBox();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Location = new System.Drawing.Point(8, 8);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(370, 16);
            // 
            // lblDescription
            // 
            this.lblDescription.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.lblDescription.Location = new System.Drawing.Point(20, 26);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(358, 32);
            // 
            // picImage
            // 
            this.picImage.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.picImage.Location = new System.Drawing.Point(384, 6);
            this.picImage.Name = "picImage";
            this.picImage.Size = new System.Drawing.Size(48, 48);
            this.picImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            // 
            // Header
            // 
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.picImage);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.lblTitle);
            this.Dock = System.Windows.Forms.DockStyle.Top;
            this.Name = "Header";
            this.Size = new System.Drawing.Size(445, 61);
            this.ResumeLayout(false);
        }
    }
}
