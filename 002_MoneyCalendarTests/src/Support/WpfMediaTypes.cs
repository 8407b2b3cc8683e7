// Test-side stand-ins for the few WPF types that the program's view-model rows carry as plain
// values (a colour, a solid brush, a resource dictionary). WPF's assemblies do not exist on
// Linux; these hold the same values so the rows can be built and read in tests.
namespace System.Windows
{
    public class ResourceDictionary : Dictionary<object, object?>;
}

namespace System.Windows.Media
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }

    public abstract class Brush;

    public sealed class SolidColorBrush(Color color) : Brush
    {
        public Color Color { get; set; } = color;
    }

    public static class Brushes
    {
        public static SolidColorBrush Black { get; } = new(Color.FromRgb(0, 0, 0));
        public static SolidColorBrush Gray { get; } = new(Color.FromRgb(128, 128, 128));
    }
}
