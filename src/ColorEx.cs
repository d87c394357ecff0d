using System.Drawing;

namespace Hmi_Bridge
{
    public static class ColorEx
    {
        // Method to blend a color with a background color based on an amount and return the final color including opacity
        public static Color Blend(this Color color, Color backColor, double amount, int opacity)
        {
            // Calculate the resulting RGB components using a weighted average
            byte r = (byte)((color.R * amount) + backColor.R * (1 - amount));
            byte g = (byte)((color.G * amount) + backColor.G * (1 - amount));
            byte b = (byte)((color.B * amount) + backColor.B * (1 - amount));

            // Return the resulting color with the specified opacity
            return Color.FromArgb(opacity, r, g, b);
        }
    }
}
