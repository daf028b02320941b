using BrineRo.Example;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrineRo.Tests;

/// <summary>Starts the mod in a new world, as the example does, and captures what it prints.</summary>
public sealed class Mod : IDisposable
{
    private readonly StringWriter _out = new();
    private readonly TextWriter _console = Console.Out;

    /// <param name="settings">Lines such as "RaidCountdown = 3" put in the [BrineRo] preferences before the start.</param>
    public Mod(string player = "player1", string lobby = null, string userData = null, params string[] settings)
    {
        Folder = userData ?? Directory.CreateTempSubdirectory("brinero").FullName;
        if (settings.Length > 0) File.WriteAllLines(Path.Combine(Folder, "MelonPreferences.cfg"), settings.Prepend("[BrineRo]"));
        Console.SetOut(_out);
        Host = Host.Start(Folder, Path.Combine(Folder, "Save"), player, lobby);
    }

    public string Folder { get; }
    public Host Host { get; private set; }

    /// <summary>Everything printed since the mod started.</summary>
    public string Printed => _out.ToString();

    /// <summary>Runs example lines and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        var start = _out.GetStringBuilder().Length;
        foreach (var line in lines) Program.Run(Host, line);
        return _out.ToString()[start..];
    }

    /// <summary>Leaves to the menu and loads the same save again.</summary>
    public void Restart()
    {
        Host.Quit();
        Host = Host.Start(Folder, Host.SaveFolder);
    }

    public void Dispose()
    {
        Host.Quit();
        Console.SetOut(_console);
    }
}
