using System.Drawing;

namespace CommonLib.Properties
{
    /// <summary>
    /// Placeholder art: blank 32x32 images. Each call gives a new image, which the caller owns.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Warning_32 => new Bitmap(32, 32);

        internal static Bitmap Failed_32 => new Bitmap(32, 32);
    }
}
