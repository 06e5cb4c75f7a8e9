using System;
using System.IO;

namespace CommandQueue.Example;

/// <summary>
/// The start: plays the plugin's host from typed lines, read from standard input or from the
/// file named as the argument. Each line is echoed, then played.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // A fresh config folder per run, so a run starts from the plugin's defaults.
        string configFolder = Path.Combine(Path.GetTempPath(), "commandqueue-example", Guid.NewGuid().ToString("N"));
        var host = new Host(configFolder);
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            Console.WriteLine("> " + line);
            host.Run(line);
        }
    }
}
