// Stand-in for the game client Binaries\Nurien.exe, a host program that is not rebuilt here.
// Built with Mono's mcs into <release>/Binaries/Nurien.exe; started, it appends its command
// line to ../NurienGame/Logs/Launch.log beside its own folder, as the game's log, and exits.
using System;
using System.IO;

namespace VelteRo
{
    internal static class Nurien
    {
        static void Main(string[] args)
        {
            string logs = Path.Combine(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."), "NurienGame"), "Logs");
            Directory.CreateDirectory(logs);
            File.AppendAllText(Path.Combine(logs, "Launch.log"), DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
