using System;
using System.IO;
using GoToResX.Core;

namespace GoToResX.Example
{
    /// <summary>
    /// Finds the resx behind line LINE (1-based) of a Razor file, with the caret at COLUMN
    /// (0-based) on it: <c>dotnet run --project example -- PATH/TO/Page.razor [LINE] [COLUMN]</c>.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- PATH/TO/Page.razor [LINE] [COLUMN]");
                return 2;
            }

            var text = File.ReadAllText(args[0]);
            var caretLine = args.Length > 1 ? text.Split('\n')[int.Parse(args[1]) - 1].TrimEnd('\r') : null;
            int? caretColumn = args.Length > 2 ? int.Parse(args[2]) : (int?)null;

            var location = ResxLocator.Locate(args[0], text, caretLine, caretColumn);
            if (location == null)
            {
                Console.WriteLine("not in any project");
                return 0;
            }

            Console.WriteLine("resx: " + location.ResxPath);
            Console.WriteLine("type: " + location.TypeName);
            Console.WriteLine("expected: " + location.ExpectedName);
            Console.WriteLine("note: " + location.Note);
            return 0;
        }
    }
}
