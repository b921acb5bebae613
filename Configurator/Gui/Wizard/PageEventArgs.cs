using System;

namespace Gui.Wizard
{
    /// <summary>
    /// Provides data for wizard page events.
    /// </summary>
    public class PageEventArgs : EventArgs
    {
        private int vPage;
        private PageCollection vPages;

        /// <param name="index">The index of the page in the collection.</param>
        /// <param name="pages">The page collection that represents the wizard.</param>
        public PageEventArgs(int index, PageCollection pages)
        {
            vPage = index;
            vPages = pages;
        }


        /// <summary>
        /// Gets or sets the <see cref="WizardPage"/> that represents the page. This is a convenience method,
        /// <see cref="Wizard.Pages"/>[<see cref="PageIndex"/>] accomplishes the same thing.
        /// <para>It is preferrable to set <see cref="Pages"/>[PageIndex+1] rather than this property, as that will work with disabled/enabled pages.</para>
        /// </summary>
        public WizardPage Page
        {
            get
            {
                // An index outside the collection, such as -1 or Count, yields null instead of
                // throwing, so handlers must check for null.
                if (vPage < 0 || vPage >= vPages.Count)
                    return null;
                else
                    return vPages[vPage];
            }
            set
            {
                // A page that is not in the wizard's collection is rejected.
                if (vPages.Contains(value))
                {
                    // Setting the page only moves PageIndex and leaves the collection unchanged.
                    // If the page appears more than once, its first position is used.
                    vPage = vPages.IndexOf(value);
                }
                else throw new System.ArgumentOutOfRangeException("NextPage", value, "The page you tried to set was not found in the wizard.");
            }
        }
        /// <summary>
        /// Gets the wizard's notion of the index of the current page.
        /// </summary>
        public int PageIndex
        {
            get { return vPage; }
        }
    }
}
