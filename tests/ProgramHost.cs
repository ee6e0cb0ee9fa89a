// Test helper: boots the program as its start does (the school stand-in's scenes, the engine loop) and drives it with the start's own input lines.
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class ProgramHost
{
    /// <summary>Boots afresh into "MainMenu".</summary>
    public static void Boot()
    {
        EngineHost.Reset();
        School.Scenes.Register();
        EngineHost.Boot();
    }

    /// <summary>Runs the start's input lines, one a line, as a user would type them on standard input.</summary>
    public static void Input(params string[] lines)
    {
        foreach (string line in lines) School.Program.Run(line);
    }

    /// <summary>From the start to the school in the block mode, the way the README's example goes: the disclaimer's Continue, Play, Allow Cheats, Story Mode.</summary>
    public static MinecraftIntegrationManager EnterSchool(bool allowCheats = true)
    {
        Boot();
        Input("wait 300", "click 640 666", "wait 30", "click 640 354", "wait 10");
        if (allowCheats) Input("click 877 432");
        Input("click 640 126", "wait 120");
        return MinecraftIntegrationManager.Instance;
    }

    /// <summary>Types a line into the chat (T, the text, Return) and answers the chat lines that it added.</summary>
    public static string[] Chat(string text)
    {
        int before = School.Program.ChatLines().Length;
        Input("key T", "wait 2", "type " + text, "key Return", "wait 2");
        return School.Program.ChatLines().Skip(before).ToArray();
    }

    /// <summary>Lets frames pass, twenty at a time, until done answers true or the frames are up; answers done.</summary>
    public static bool WaitFor(System.Func<bool> done, int frames)
    {
        for (int i = 0; i < frames && !done(); i += 20) Input("wait 20");
        return done();
    }

    /// <summary>Runs a job, answering the errors and exceptions that it logged (the engine writes them to standard error, warnings too).</summary>
    public static string[] Errors(System.Action job)
    {
        System.IO.TextWriter old = System.Console.Error;
        var errors = new System.IO.StringWriter();
        System.Console.SetError(errors);
        try { job(); }
        finally { System.Console.SetError(old); }
        return errors.ToString().Split('\n').Where(l => l.Length > 0 && !l.StartsWith("Warning:")).ToArray();
    }

    /// <summary>Types each command into the chat in turn.</summary>
    public static void Say(params string[] commands) { foreach (string command in commands) Chat(command); }

    /// <summary>The player's inventory slot.</summary>
    public static MinecraftItemStack Slot(MinecraftIntegrationManager m, int slot) => m.GetComponent<MinecraftInventory>().GetSlot(slot);

    /// <summary>The mob of that id summoned last, and those of that id still alive.</summary>
    public static MinecraftNpcHealth Newest(string id) => MinecraftNpcHealth.All.Last(n => n != null && n.EntityId == id);
    public static System.Collections.Generic.IEnumerable<MinecraftNpcHealth> Living(string id) => MinecraftNpcHealth.All.Where(n => n != null && n.EntityId == id && !n.IsDead);
}
