// Stand-in for the AeroWizard library (see README): only the members this program calls. Shows
// one page at a time under its title, with Back, Next and Cancel below.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AeroWizard
{
    public class WizardControl : Control, ISupportInitialize
    {
        private readonly List<WizardPage> _path = new List<WizardPage>();
        private readonly Panel _body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 8, 20, 8) };
        private readonly Label _title = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(16, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button _back = new Button { Text = "< &Back", Size = new Size(85, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        private readonly Button _next = new Button { Size = new Size(85, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        private readonly Button _cancel = new Button { Text = "Cancel", Size = new Size(85, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        private string _nextButtonText;

        public WizardControl()
        {
            Pages = new WizardPageCollection(this);
            _title.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);

            var commands = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            commands.Controls.AddRange(new Control[] { _back, _next, _cancel });
            commands.Resize += (sender, e) =>
            {
                _cancel.Location = new Point(commands.Width - 97, 10);
                _next.Location = new Point(commands.Width - 192, 10);
                _back.Location = new Point(commands.Width - 283, 10);
            };
            _back.Click += (sender, e) => PreviousPage();
            _next.Click += (sender, e) => NextPage();
            _cancel.Click += (sender, e) => FindForm()?.Close();

            Controls.Add(_body);
            Controls.Add(_title);
            Controls.Add(commands);
        }

        public WizardPageCollection Pages { get; }

        internal Panel Body => _body;

        public WizardPage SelectedPage => _path.Count > 0 ? _path[_path.Count - 1] : null;

        /// <summary>
        /// The text of the Next button; null gives "Next", or "Finish" on a finish page.
        /// </summary>
        public string NextButtonText
        {
            get => _nextButtonText;
            set { _nextButtonText = value; UpdateButtons(); }
        }

        /// <summary>
        /// Raised when Next is pressed on a finish page and its Commit went through.
        /// </summary>
        public event EventHandler Finished;

        /// <summary>
        /// As the Next button: the page's Commit may cancel; else NextPage, or the following page.
        /// </summary>
        public void NextPage()
        {
            var page = SelectedPage;
            var e = new WizardPageConfirmEventArgs();
            page.OnCommit(e);
            if (e.Cancel || page != SelectedPage)
                return;

            if (page.IsFinishPage)
                Finished?.Invoke(this, EventArgs.Empty);
            else
                NextPage(page.NextPage ?? Pages[Pages.IndexOf(page) + 1]);
        }

        /// <summary>
        /// Goes to the page; a page already on the path taken ends the path there.
        /// </summary>
        public void NextPage(WizardPage page)
        {
            var index = _path.IndexOf(page);
            if (index >= 0)
                _path.RemoveRange(index, _path.Count - index);
            _path.Add(page);
            ShowSelectedPage();
        }

        /// <summary>
        /// As the Back button: the page's Rollback, then the page before it on the path taken.
        /// </summary>
        public void PreviousPage()
        {
            var page = SelectedPage;
            var e = new WizardPageConfirmEventArgs();
            page.OnRollback(e);
            if (e.Cancel || page != SelectedPage)
                return;

            _path.Remove(page);
            ShowSelectedPage();
        }

        public void BeginInit() { }
        public void EndInit() { }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            if (SelectedPage == null && Pages.Count > 0)
                NextPage(Pages[0]);
        }

        internal void UpdateButtons()
        {
            var page = SelectedPage;
            _title.Text = page?.Text;
            _back.Enabled = _path.Count > 1 && page.AllowBack;
            _next.Enabled = page?.AllowNext == true;
            _next.Text = page?.IsFinishPage == true ? "&Finish" : NextButtonText ?? "&Next >";
            _cancel.Enabled = page?.AllowCancel != false;
        }

        private void ShowSelectedPage()
        {
            var page = SelectedPage;
            foreach (var other in Pages)
                other.Visible = other == page;
            UpdateButtons();
            page.OnInitialize(new WizardPageInitEventArgs());
        }
    }

    public class WizardPageCollection : Collection<WizardPage>
    {
        private readonly WizardControl _owner;

        internal WizardPageCollection(WizardControl owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, WizardPage page)
        {
            base.InsertItem(index, page);
            page.Owner = _owner;
            page.Visible = false;
            page.Dock = DockStyle.Fill;
            _owner.Body.Controls.Add(page);
        }
    }
}
