using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BubbleShell.Tests;

/// The host example run as the README says, on typed steps, in a BepInEx folder of its own.
public sealed class HostRun
{
    private readonly List<string> _blocks;

    private HostRun(List<string> blocks) => _blocks = blocks;

    /// What the host printed before the first step.
    public string Start => _blocks[0];

    /// What it printed after step i (from 0).
    public string this[int step] => _blocks[step + 1];

    public string All => string.Join("\n", _blocks);

    public static string NewRoot() => Directory.CreateTempSubdirectory("bubbleshell-").FullName;

    public static string Config(string root) => Directory.CreateDirectory(Path.Combine(root, "config", "BubbleShell")).FullName;

    public static HostRun Run(params string[] steps) => In(NewRoot(), steps);

    public static HostRun In(string root, params string[] steps)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var arg in new[] { typeof(Host.HostExample).Assembly.Location, "--root", root }) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        foreach (var step in steps) process.StandardInput.WriteLine(step);
        process.StandardInput.Close();
        process.WaitForExit();
        // Each step's block starts at the line the host echoes for it.
        var blocks = new List<string> { "" };
        foreach (var line in (output.Result + errors.Result).Split('\n'))
        {
            if (blocks.Count <= steps.Length && line == "> " + steps[blocks.Count - 1]) blocks.Add("");
            else blocks[^1] += line + "\n";
        }
        return new HostRun(blocks);
    }
}
