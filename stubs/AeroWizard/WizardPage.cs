// Stand-in for the AeroWizard library (see README): a page of the WizardControl.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AeroWizard
{
    public class WizardPage : Panel
    {
        private bool _allowNext = true;
        private bool _allowBack = true;
        private bool _allowCancel = true;
        private bool _isFinishPage;

        /// <summary>
        /// Text is the page title, shown above the page.
        /// </summary>
        public WizardPage()
        {
            TextChanged += (sender, e) => Owner?.UpdateButtons();
        }

        internal WizardControl Owner { get; set; }

        /// <summary>
        /// The page that Next leads to; null: the page that follows in the wizard's pages.
        /// </summary>
        public WizardPage NextPage { get; set; }

        public bool AllowNext { get => _allowNext; set { _allowNext = value; Owner?.UpdateButtons(); } }
        public bool AllowBack { get => _allowBack; set { _allowBack = value; Owner?.UpdateButtons(); } }
        public bool AllowCancel { get => _allowCancel; set { _allowCancel = value; Owner?.UpdateButtons(); } }
        public bool IsFinishPage { get => _isFinishPage; set { _isFinishPage = value; Owner?.UpdateButtons(); } }

        public event EventHandler<WizardPageConfirmEventArgs> Commit;
        public event EventHandler<WizardPageInitEventArgs> Initialize;
        public event EventHandler<WizardPageConfirmEventArgs> Rollback;

        internal void OnCommit(WizardPageConfirmEventArgs e) => Commit?.Invoke(this, e);
        internal void OnInitialize(WizardPageInitEventArgs e) => Initialize?.Invoke(this, e);
        internal void OnRollback(WizardPageConfirmEventArgs e) => Rollback?.Invoke(this, e);
    }

    public class WizardPageConfirmEventArgs : CancelEventArgs { }

    public class WizardPageInitEventArgs : EventArgs { }
}
