/*
 * Builds a fixed-size, centered About dialog entirely in code. The title bar shows "About" with
 * the assembly title. A read-only, scrolling text box shows the title, the product version and the
 * given text. One OK button closes the dialog.
 */
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using static Localization.Localization;

namespace CommonLib
{
    /// <summary>
    /// Shows the program's title and version above the given text.
    /// </summary>
    public class AboutBox : Form
    {
        /// <param name="culture">the language of the texts; no catalogs ship, so the texts stay as written</param>
        public AboutBox(string text, CultureInfo culture)
        {
            Text = string.Format(_("About {0}"), AssemblyTitle);
            ClientSize = new Size(520, 340);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // Setting DialogResult to OK means a click closes a modal dialog, and ShowDialog
            // returns OK.
            var buttonOk = new Button { Text = _("OK"), DialogResult = DialogResult.OK, Location = new Point(433, 305), Size = new Size(75, 23) };
            Controls.Add(buttonOk);
            Controls.Add(new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(12, 12),
                Size = new Size(496, 282),
                Text = $"{AssemblyTitle} v{Application.ProductVersion}\r\n\r\n{text}",
            });
            // Enter and Escape both press OK, so either key closes the dialog.
            AcceptButton = CancelButton = buttonOk;
        }

        /// <summary>
        /// This is null when the assembly has no AssemblyTitleAttribute; the formatted texts then
        /// show an empty name.
        /// </summary>
        public static string AssemblyTitle => typeof(AboutBox).Assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
    }
}
