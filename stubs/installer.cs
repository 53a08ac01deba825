// Stand-in for the installer that the setup window downloads and starts: it writes started.txt
// beside itself and prints one line.
using System;
using System.IO;
class Installer
{
    static void Main()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt");
        File.WriteAllText(path, "started"); Console.WriteLine("Installer stand-in started: " + path);
    }
}
