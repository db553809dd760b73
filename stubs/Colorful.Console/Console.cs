// Stands in for the Colorful.Console package, which the NuGet registry here does not serve.
// Only the members that the import tool calls; the FIGlet work is handed to Spectre.Console.
using System.IO;
using Spectre.Console;
using Color = System.Drawing.Color;

namespace Colorful
{
    public static class Console
    {
        public static void Write(string value) => System.Console.Write(value);

        public static void WriteLine(string value) => System.Console.WriteLine(value);

        public static void WriteLine(string value, Color color)
        {
            System.Console.WriteLine($"\u001b[38;2;{color.R};{color.G};{color.B}m{value}\u001b[0m");
        }

        public static void WriteAscii(string value, FigletFont font, Color color)
        {
            AnsiConsole.Write(new FigletText(font.Font, value).Color(new Spectre.Console.Color(color.R, color.G, color.B)));
        }
    }

    public class FigletFont
    {
        private FigletFont(Spectre.Console.FigletFont font) => Font = font;

        internal Spectre.Console.FigletFont Font { get; }

        public static FigletFont Load(Stream stream) => new FigletFont(Spectre.Console.FigletFont.Load(stream));
    }
}
