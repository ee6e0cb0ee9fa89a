// The block visual validation: MinecraftBlockVisualValidation.Run as the start's `-executeMethod` runs it after boot.
using System;
using System.IO;
using Xunit;

public class BlockVisualValidationTests
{
    // Boots as the start does and runs `-executeMethod NAME` through the start's own path; answers the exit code and what it printed.
    static (int code, string output) Execute(string name)
    {
        ProgramHost.Boot();
        var printed = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(printed);
        try { return (School.Program.ExecuteMethod(name), printed.ToString()); }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void ValidationPassesEveryBlockCheckAndWritesItsReport()
    {
        if (Directory.Exists("Temp/MinecraftValidation")) Directory.Delete("Temp/MinecraftValidation", true);
        var (code, output) = Execute("MinecraftBlockVisualValidation.Run");
        Assert.Equal(0, code);
        Assert.DoesNotContain("FAILED", output);
        Assert.Equal(12, File.ReadAllText("Temp/MinecraftValidation/block-visuals.txt").Split('\n').Length);
        Assert.Contains("PASS: source cube GUI icon renders", output);
    }

    [Fact]
    public void AMethodOrClassThatDoesNotExistSaysWhyAndEndsWithOne()
    {
        var (code, output) = Execute("MinecraftBlockVisualValidation.Runn");
        Assert.Equal(1, code);
        Assert.Contains("method 'Runn' in class 'MinecraftBlockVisualValidation' could not be found", output);
        (code, output) = Execute("MinecraftBlockVisualCheck.Run");
        Assert.Equal(1, code);
        Assert.Contains("class 'MinecraftBlockVisualCheck' could not be found", output);
    }
}
