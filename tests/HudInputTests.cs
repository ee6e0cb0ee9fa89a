// The gameplay overlay and the school mode's controls: MinecraftHud draws an active effect through
// MinecraftEffectDisplay each frame, and the interact key reaches MinecraftInteract through InputManager.
using System.Linq;
using UnityEngine;
using Xunit;

public class HudInputTests
{
    static Rect[] SpeedIcons() => GUI.DrawnTextures.Where(d => d.image.name == "speed").Select(d => d.rect).ToArray();

    [Fact]
    public void HudDrawsAnEffectInTheCornerWhileItLastsAndNoneOtherwise()
    {
        ProgramHost.EnterSchool();
        Assert.Empty(SpeedIcons());
        Assert.Contains("Applied effect Speed to Player", ProgramHost.Chat("/effect give @s minecraft:speed 1"));
        // A beneficial effect sits in the top row at the right edge: 18 units square, 3 in from its 24-unit frame at y 1.
        int scale = MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
        float width = Mathf.Ceil((float)Screen.width / scale);
        Assert.Equal(new Rect((width - 22) * scale, 4 * scale, 18 * scale, 18 * scale), Assert.Single(SpeedIcons()));
        ProgramHost.Input("wait 20");
        Assert.Single(SpeedIcons());
        // One second is 20 ticks; once it has run out the HUD draws no icon.
        ProgramHost.Input("wait 40");
        Assert.Empty(SpeedIcons());
    }

    [Fact]
    public void OpenInventoryListsTheEffectInsteadOfTheCorner()
    {
        ProgramHost.EnterSchool();
        ProgramHost.Chat("/effect give @s minecraft:speed 30");
        ProgramHost.Input("key E", "wait 2");
        Rect icon = Assert.Single(SpeedIcons());
        Assert.True(icon.y > 4 * MinecraftDeathScreen.GuiScale(Screen.width, Screen.height));
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void InteractKeyReachesInteractPressedThroughInputManagerOnlyInTheSchoolMode(bool blockMode, bool reaches)
    {
        var manager = ProgramHost.EnterSchool();
        manager.SetMinecraftMode(blockMode);
        ProgramHost.Input("wait 1");
        Assert.False(MinecraftInteract.InteractPressed());
        ProgramHost.Input("down Mouse0");
        Assert.Equal(reaches, MinecraftInteract.InteractPressed());
        // Held on, it is no new press, but still held.
        ProgramHost.Input("wait 1");
        Assert.False(MinecraftInteract.InteractPressed());
        Assert.Equal(reaches, MinecraftInteract.InteractPressed(true));
        ProgramHost.Input("up Mouse0");
        Assert.False(MinecraftInteract.InteractPressed(true));
    }
}
