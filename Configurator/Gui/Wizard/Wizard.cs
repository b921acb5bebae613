/*
 * Hosts a sequence of pages above a docked button panel and moves between them on Next, Back,
 * Enter and Escape. vActivePage indexes the shown page in vPages and stays -1 until load activates
 * the first page. To move, the wizard asks the current page for its successor through a
 * PageEventArgs built with the neighbouring index. Only if the handler leaves a different,
 * non-null page does it switch and raise that page's show event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Gui.Wizard
{
    /// <summary>
    /// Shows one <see cref="WizardPage"/> at a time above Back, Next and Cancel buttons.
    /// Next raises the page's CloseFromNext, whose handler may pick another page, then shows that page
    /// and raises its ShowFromNext; Back does the same with CloseFromBack and ShowFromBack.
    /// Enter presses Next and Escape presses Cancel.
    /// </summary>
    public class Wizard : UserControl
    {
        private PageCollection vPages = new PageCollection();
        /// <summary>
        /// -1 means no page yet; Page then returns null, and Next and Back do nothing.
        /// </summary>
        private int vActivePage = -1;
        private Panel pnlButtons;
        private Button btnBack;
        private Button btnNext;
        private Button btnCancel;

        public Wizard()
        {
            InitializeComponent();
        }

        public PageCollection Pages
        {
            get { return vPages; }
        }

        /// <summary>
        /// The page being shown.
        /// </summary>
        public WizardPage Page
        {
            get { return vActivePage < 0 || vActivePage >= vPages.Count ? null : vPages[vActivePage]; }
        }

        public bool NextEnabled
        {
            get { return btnNext.Enabled; }
            set { SetEnabled(btnNext, value); }
        }

        public bool BackEnabled
        {
            get { return btnBack.Enabled; }
            set { SetEnabled(btnBack, value); }
        }

        private void SetEnabled(Button button, bool value)
        {
            // Lets a worker thread toggle the buttons: Invoke runs the change on the thread that
            // owns the button and waits for it to finish.
            if (button.InvokeRequired)
                button.Invoke(new MethodInvoker(delegate { button.Enabled = value; }));
            else
                button.Enabled = value;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Only a load with no active page picks page 0; with no pages added, no page is ever
            // shown.
            if (vActivePage < 0 && vPages.Count > 0)
                ActivatePage(0);
        }

        private void ActivatePage(int index)
        {
            vActivePage = index;
            WizardPage page = vPages[index];
            foreach (WizardPage other in vPages)
                if (other != page) other.Visible = false;
            page.Visible = true;
            page.BringToFront();
            // WinForms docks the backmost control first, so this keeps the button strip at the
            // bottom whatever page is brought forward.
            pnlButtons.SendToBack();
            // Next is re-enabled on every switch; because the show event fires after this, a show
            // handler can still turn NextEnabled off.
            btnBack.Enabled = index > 0;
            btnNext.Enabled = true;
            btnNext.Text = page.IsFinishPage ? "&Finish" : "&Next >";
        }

        public void Next()
        {
            if (Page == null) return;
            if (Page.IsFinishPage)
            {
                FindForm().Close();
                return;
            }
            WizardPage current = Page;
            // For example, from page 2 the args start at index 3; a CloseFromNext handler can
            // point them at another page, or at the current one to stay put.
            PageEventArgs e = new PageEventArgs(vActivePage + 1, vPages);
            current.OnCloseFromNext(e);
            if (e.Page == null || e.Page == current) return;
            ActivatePage(e.PageIndex);
            e.Page.OnShowFromNext(EventArgs.Empty);
        }

        public void Back()
        {
            if (Page == null) return;
            WizardPage current = Page;
            PageEventArgs e = new PageEventArgs(vActivePage - 1, vPages);
            current.OnCloseFromBack(e);
            if (e.Page == null || e.Page == current) return;
            ActivatePage(e.PageIndex);
            e.Page.OnShowFromBack(EventArgs.Empty);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true consumes the key so the focused control never sees it; Enter is
            // ignored while Next is disabled.
            if (keyData == Keys.Enter && btnNext.Enabled)
            {
                Next();
                return true;
            }
            if (keyData == Keys.Escape)
            {
                btnCancel_Click(this, EventArgs.Empty);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            Next();
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            Back();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Form form = FindForm();
            if (form != null) form.Close();
        }

        private void InitializeComponent()
        {
            this.pnlButtons = new System.Windows.Forms.Panel();
            this.btnBack = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.pnlButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlButtons
            // 
            this.pnlButtons.Controls.Add(this.btnBack);
            this.pnlButtons.Controls.Add(this.btnNext);
            this.pnlButtons.Controls.Add(this.btnCancel);
            this.pnlButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlButtons.Name = "pnlButtons";
            this.pnlButtons.Size = new System.Drawing.Size(445, 48);
            // 
            // btnBack
            // 
            this.btnBack.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.btnBack.Location = new System.Drawing.Point(190, 12);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(75, 23);
            this.btnBack.TabIndex = 1;
            this.btnBack.Text = "< &Back";
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // btnNext
            // 
            this.btnNext.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.btnNext.Location = new System.Drawing.Point(271, 12);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(75, 23);
            this.btnNext.TabIndex = 2;
            this.btnNext.Text = "&Next >";
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(358, 12);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // Wizard
            // 
            this.Controls.Add(this.pnlButtons);
            this.Name = "Wizard";
            this.Size = new System.Drawing.Size(445, 273);
            this.pnlButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
