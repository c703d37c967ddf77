// Stand-in for the updater that SetupDemon hands over to: it writes its working folder into UpdateDemon.started there and to the console.
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        string dir = Environment.CurrentDirectory;
        File.WriteAllText(Path.Combine(dir, "UpdateDemon.started"), dir);
        Console.WriteLine(dir);
    }
}
