using System.Windows.Forms;

namespace FatcaNilReporter
{
    /// <summary>
    /// Sizes buttons to their text so long labels are never clipped.
    /// </summary>
    internal static class UiButtonStyle
    {
        /// <summary>
        /// Keeps system Button/Form standard visual style; only ensures minimum size by label width and height, without shortening text。
        /// </summary>
        public static void Apply(Button? b)
        {
            // A null button is ignored so callers can pass optional controls.
            if (b == null)
                return;
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(14, 4, 14, 4);
            b.Margin = new Padding(4, 2, 4, 2);
        }
    }
}
