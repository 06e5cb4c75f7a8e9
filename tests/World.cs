using System;
using System.IO;
using CommandQueue.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommandQueue.Tests;

// The stand-in engine is global state: every test class joins this collection, and each test
// plays its lines on a fresh host.
[CollectionDefinition("World")]
public sealed class World
{
    /// <summary>Plays the lines on a fresh host and returns what it printed; every line must be understood and
    /// run without an exception.</summary>
    internal static string Play(params string[] lines) =>
        PlayIn(Path.Combine(Path.GetTempPath(), "commandqueue-tests", Guid.NewGuid().ToString("N")), lines);

    /// <summary>The same, with the plugin's config file in that folder.</summary>
    internal static string PlayIn(string configFolder, params string[] lines)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            var host = new Host(configFolder);
            foreach (string line in lines)
            {
                output.WriteLine("> " + line);
                host.Run(line);
            }
        }
        finally { Console.SetOut(console); }
        Assert.DoesNotContain("[host] nothing on screen", output.ToString());
        Assert.DoesNotContain("[host] unknown line", output.ToString());
        Assert.DoesNotContain("[Exception]", output.ToString());
        return output.ToString();
    }

    /// <summary>Plays the lines with a config file saved before the start.</summary>
    internal static string PlayWithConfig(string file, string text, params string[] lines)
    {
        string folder = Path.Combine(Path.GetTempPath(), "commandqueue-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, file), text);
        return PlayIn(folder, lines);
    }

    /// <summary>What the last show printed.</summary>
    internal static string LastScreen(string output) => output.Substring(output.LastIndexOf("--- screen", StringComparison.Ordinal));
}
