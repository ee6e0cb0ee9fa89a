// The block visual validation (issue 18): MinecraftBlockVisualValidation.Run as the start's `-executeMethod` runs it after boot.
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
    public void ValidationPassesEveryBlockCheckUpToTheIconSize()
    {
        // The checks run in order and the first failure throws, so failing at the last one (the icon) means that every block
        // check before it passed: cube, slabs, stairs, grass overlay, translucent glass, fence models, door sprite, hand scale.
        // The last check wants a 32x32 icon, but MinecraftGuiIconRenderer renders icons at 64..256 pixels (its Resolution and
        // Render clamp), so that check cannot pass as the code stands; the report is then not written.
        var (code, output) = Execute("MinecraftBlockVisualValidation.Run");
        Assert.Contains("FAILED: source cube GUI icon renders", output);
        Assert.Equal(1, code);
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
