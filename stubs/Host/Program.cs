// The host's start: dotnet run --project stubs/Host -- URL [--ios]. It starts the app against
// the web service at URL, shows the screen and reads one command a line (see README.md).
using System;
using System.IO;
using System.Linq;
using TelroRel.Host;

var url = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "http://127.0.0.1:5080/";
var screen = new Screen(url, Path.Combine(AppContext.BaseDirectory, "Daten"), args.Contains("--ios"));
Console.Write(screen.Output());
string line;
while (!screen.Quit && (line = Console.ReadLine()) != null)
{
    if (line.Trim() != "")
        Console.Write(screen.Execute(line));
}
