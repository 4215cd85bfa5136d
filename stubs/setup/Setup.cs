// Stand-in for the Clash Verge 2.5.1 installer, which can't be had here: with /S it records
// the install where Clash Verge would live and exits 0; without /S it exits 1 (it has no window).
using System;
using System.IO;

internal static class Setup {
    private static int Main(string[] args) {
        if (Array.IndexOf(args, "/S") < 0) {
            return 1;
        }
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clash Verge");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "version.txt"), "2.5.1\n");
        return 0;
    }
}
