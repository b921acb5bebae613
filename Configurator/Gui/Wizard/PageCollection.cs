using System.Collections;

namespace Gui.Wizard
{
    /// <summary>
    /// The pages of a <see cref="Wizard"/>, in the order Next walks them.
    /// </summary>
    public class PageCollection : CollectionBase
    {
        /// <summary>
        /// Read-only: pages are only appended, so an index is a page's place in the Next order.
        /// </summary>
        public WizardPage this[int index]
        {
            get { return (WizardPage)List[index]; }
        }

        /// <summary>
        /// Returns that place; the first page added is the one the wizard shows on load.
        /// </summary>
        public int Add(WizardPage value)
        {
            return List.Add(value);
        }

        public void AddRange(WizardPage[] pages)
        {
            foreach (WizardPage page in pages)
                Add(page);
        }

        public bool Contains(WizardPage value)
        {
            return List.Contains(value);
        }

        public int IndexOf(WizardPage value)
        {
            return List.IndexOf(value);
        }
    }

    /// <summary>
    /// Handles a page's CloseFromNext and CloseFromBack; the handler may change <see cref="PageEventArgs.Page"/>.
    /// </summary>
    public delegate void PageEventHandler(object sender, PageEventArgs e);
}
