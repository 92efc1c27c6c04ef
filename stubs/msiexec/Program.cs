// Stand-in for Windows Installer's msiexec.exe: takes /i "<package>" and the options after it, says what it was
// asked to install, and succeeds when the package can be read. It installs nothing.
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2 || args[0] != "/i")
        {
            Console.Error.WriteLine("msiexec: usage: msiexec /i <package> [options]");
            return 1;
        }

        string options = string.Join(" ", args, 2, args.Length - 2);
        Console.WriteLine("msiexec: installing " + args[1] + " with options: " + options);
        try
        {
            File.ReadAllBytes(args[1]);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("msiexec: cannot read the package: " + e.Message);
            return 1;
        }
    }
}
