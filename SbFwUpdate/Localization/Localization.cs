using System.Reflection;
using System.Windows.Forms;

namespace Localization
{
    /// <summary>
    /// Text translation. No catalogs ship, so every text is given back as it is written.
    /// </summary>
    public static class Localization
    {
        public static string _(string text) => text;

        /// <summary>
        /// Translates the texts of the form and of all its controls.
        /// </summary>
        public static void TranslateForm(Control form)
        {
            form.Text = _(form.Text);
            foreach (Control control in form.Controls)
                TranslateForm(control);
        }

        public static string Copyright => typeof(Localization).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;

        public static string License => _("This program is provided \"as is\", without warranty of any kind.");
    }
}
