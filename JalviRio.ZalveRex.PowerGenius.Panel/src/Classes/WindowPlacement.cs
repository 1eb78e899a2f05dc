using System.Globalization;
using System.Windows;

namespace JalviRio.ZalveRex.PowerGenius.Panel.Classes
{
    /// <summary>
    /// A window's position as the text "left,top" in invariant culture, as stored in the registry.
    /// </summary>
    public static class WindowPlacement
    {
        public static string GetPlacement(Window window)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}", window.Left, window.Top);
        }

        /// <summary>
        /// An empty or unreadable text leaves the window where it is.
        /// </summary>
        public static void SetPlacement(Window window, string placement)
        {
            var parts = (placement ?? "").Split(',');
            double left, top;

            // Restore Position:
            if (parts.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top))
            {
                window.Left = left;
                window.Top = top;
            }
        }
    }
}
