using System;
using System.Windows.Forms;

namespace Gui.Wizard
{
    /// <summary>
    /// A page of a <see cref="Wizard"/>, with the events raised as the user leaves and enters it.
    /// </summary>
    public class WizardPage : Panel
    {
        /// <summary>
        /// Set IsFinishPage on the last page so Next shows Finish and closes the form.
        /// </summary>
        private bool vIsFinishPage = false;

        /// <summary>
        /// On a finish page the Next button reads Finish and closes the form.
        /// </summary>
        public bool IsFinishPage
        {
            get { return vIsFinishPage; }
            set { vIsFinishPage = value; }
        }

        /// <summary>
        /// The CloseFrom events fire as the user leaves the page by Next or Back and carry
        /// PageEventArgs. The ShowFrom events fire on arrival from that direction.
        /// </summary>
        public event PageEventHandler CloseFromNext;
        public event PageEventHandler CloseFromBack;
        public event EventHandler ShowFromNext;
        public event EventHandler ShowFromBack;

        /// <summary>
        /// Overrides should call the base method, or subscribers will not be raised.
        /// </summary>
        public virtual void OnCloseFromNext(PageEventArgs e)
        {
            if (CloseFromNext != null) CloseFromNext(this, e);
        }

        public virtual void OnCloseFromBack(PageEventArgs e)
        {
            if (CloseFromBack != null) CloseFromBack(this, e);
        }

        public virtual void OnShowFromNext(EventArgs e)
        {
            if (ShowFromNext != null) ShowFromNext(this, e);
        }

        public virtual void OnShowFromBack(EventArgs e)
        {
            if (ShowFromBack != null) ShowFromBack(this, e);
        }
    }
}
