// The school: its items in the block mode's hotbar, its notebooks in Story and Endless mode, Baldi's catch and the
// principal's detention through trigger contacts, its walls, ceiling and furniture to mine and put back, natural spawns
// out of sight, and its characters' voices and its ambience.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static ProgramHost;

public class SchoolTests
{
    // The last click of the way in was at 640 126: clicking there again does not turn the view.
    const string Use = "click 640 126 1", Attack = "click 640 126";

    // Stands five units before a notebook, facing it, takes it with a right click and answers the math game's three sums.
    static void Collect(Vector3 notebook)
    {
        ProgramHost.Chat(FormattableString.Invariant($"/tp @s {notebook.x / 2.5f:0.0##} 0 {(notebook.z - 5f) / 2.5f:0.0##} 0 0"));
        ProgramHost.Input(Use, "wait 2", "key Return", "key Return", "key Return", "wait 45");
    }

    // Takes the notebook nearest the start, which wakes Baldi and starts the chase.
    static void StartTheChase()
    {
        Collect(UnityEngine.Object.FindObjectsOfType<NotebookScript>().Select(n => n.transform.position).OrderBy(p => p.magnitude).First());
    }

    [Fact]
    public void PickedUpEnergyBarIsHeldWhileAttackingAndUsedFromTheHotbarRefillsStamina()
    {
        var m = ProgramHost.EnterSchool();
        PlayerScript player = m.BaldiPlayer;
        string[] errors = ProgramHost.Errors(() =>
        {
            ProgramHost.Chat("/gamemode survival");
            // Face the energy bar lying in the school, two blocks away, and take it with a right click.
            ProgramHost.Chat("/tp @s -8.0 0 -6.0 180 0");
            ProgramHost.Input(Use, "wait 2");
            Assert.Equal("school:energy_bar", Slot(m, 0).id);
            ProgramHost.Input(Attack, "wait 5", Attack, "wait 5");
            Assert.Equal(100f, player.stamina);
            // The click that took it can't also use it: the use comes a while later.
            ProgramHost.Input("wait 40", Use, "wait 2");
        });
        Assert.Empty(errors);
        Assert.Equal(200f, player.stamina);
        Assert.True(Slot(m, 0).IsEmpty);
    }

    [Fact]
    public void SchoolItemsAreGivenByNameAndUsedOnlyOnWhatTheyServe()
    {
        var m = ProgramHost.EnterSchool();
        Assert.Contains("Gave 1 [BSODA] to Player", ProgramHost.Chat("/give @s school:bsoda"));
        ProgramHost.Chat("/gamemode survival");
        // The scissors cut only a jump rope: with none, using them keeps them.
        ProgramHost.Chat("/give @s school:safety_scissors");
        ProgramHost.Input("key Alpha2", Use, "wait 2");
        Assert.Equal("school:safety_scissors", Slot(m, 1).id);
        // A quarter goes into the BSODA machine, two blocks ahead, for a BSODA.
        ProgramHost.Chat("/give @s school:quarter");
        ProgramHost.Chat("/tp @s -36.0 0 -8.0 90 0");
        ProgramHost.Input("key Alpha3", Use, "wait 2");
        Assert.True(Slot(m, 2).IsEmpty);
        Assert.Equal(2, Enumerable.Range(0, 9).Select(i => Slot(m, i)).Where(s => s.id == "school:bsoda").Sum(s => s.count));
    }

    [Fact]
    public void TheCharactersVoicesFollowTheVoiceSlider()
    {
        var m = ProgramHost.EnterSchool();
        GameControllerScript gc = m.GameController;
        AudioSource[] voices = { gc.baldi.GetComponent<AudioSource>(), gc.principal.GetComponent<AudioSource>(), gc.playtimeScript.GetComponent<AudioSource>() };
        try
        {
            MinecraftSoundOptions.SetVolume(MinecraftSoundOptions.Category.Voice, 0.25f);
            Assert.All(voices, v => Assert.Equal(0.25f, v.volume));
            MinecraftSoundOptions.SetVolume(MinecraftSoundOptions.Category.Ambient, 0.5f);
            Assert.All(voices, v => Assert.Equal(0.25f, v.volume));
        }
        finally
        {
            MinecraftSoundOptions.SetVolume(MinecraftSoundOptions.Category.Voice, 1f);
            MinecraftSoundOptions.SetVolume(MinecraftSoundOptions.Category.Ambient, 1f);
        }
    }

    [Fact]
    public void TheAmbienceFollowsTheAmbientSliderAndResetSettingsBringsItBack()
    {
        ProgramHost.EnterSchool();
        AudioSource ambience = UnityEngine.Object.FindObjectOfType<AmbienceScript>().audioDevice;
        // The pause menu's Options..., Music & Sounds..., and a click in the middle of the Ambient / Environment slider.
        ProgramHost.Input("key Escape", "wait 5", "click 640 330", "wait 5", "click 877 258", "wait 5", "click 859 420", "wait 5");
        Assert.Equal(0.5f, ambience.volume, 3);
        // Done, Reset Settings..., Reset.
        ProgramHost.Input("click 640 669", "wait 5", "click 877 126", "wait 5", "click 403 390", "wait 5");
        Assert.Equal(1f, ambience.volume);
    }

    [Fact]
    public void StoryModeHoldsSevenNotebooksAndAllAreCollected()
    {
        var m = ProgramHost.EnterSchool();
        GameControllerScript gc = m.GameController;
        ProgramHost.Chat("/gamemode creative");
        NotebookScript[] notebooks = UnityEngine.Object.FindObjectsOfType<NotebookScript>();
        Assert.Equal(7, notebooks.Length);
        foreach (NotebookScript notebook in notebooks) Collect(notebook.transform.position);
        Assert.Equal(7, gc.notebooks);
        Assert.True(gc.finaleMode);
    }

    [Fact]
    public void EndlessModeFromTheMenuBuildsTheEndlessSchool()
    {
        // The way in of ProgramHost.EnterSchool, with Endless Mode in place of Story Mode.
        ProgramHost.Boot();
        ProgramHost.Input("wait 300", "click 640 666", "wait 30", "click 640 354", "wait 10", "click 877 432", "click 640 243", "wait 120");
        GameControllerScript gc = MinecraftIntegrationManager.Instance.GameController;
        Assert.Equal("endless", gc.mode);
        Assert.True(gc.baldiScrpt.endless);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<NotebookScript>());
        EndlessNotebookScript[] notebooks = UnityEngine.Object.FindObjectsOfType<EndlessNotebookScript>();
        Assert.Equal(7, notebooks.Length);
        ProgramHost.Chat("/gamemode creative");
        Collect(notebooks[0].transform.position);
        Assert.Equal(1, gc.notebooks);
        Assert.True(gc.spoopMode);
        Assert.False(gc.finaleMode);
    }

    [Fact]
    public void BaldiWokenByANotebookReachesThePlayerAndCatchesHim()
    {
        var m = ProgramHost.EnterSchool();
        var stats = m.GetComponent<MinecraftPlayerStats>();
        // 1st Prize, wandering by, would carry the player off before Baldi comes.
        Say("/kill @e[type=school:first_prize]");
        StartTheChase();
        Assert.True(m.GameController.baldi.activeSelf);
        Assert.True(ProgramHost.WaitFor(() => stats.IsDead || stats.health < 20f, 1500));
    }

    [Fact]
    public void HittingTheSchoolsPrincipalBeforeHisEyesGivesDetention()
    {
        var m = ProgramHost.EnterSchool();
        GameControllerScript gc = m.GameController;
        PrincipalScript principal = gc.principal.GetComponent<PrincipalScript>();
        StartTheChase();
        // Two blocks before the principal, facing him: one hit.
        Vector3 at = principal.transform.position;
        ProgramHost.Chat(FormattableString.Invariant($"/tp @s {at.x / 2.5f:0.0##} 0 {(at.z - 5f) / 2.5f:0.0##} 0 0"));
        ProgramHost.Input(Attack, "wait 2");
        Assert.True(m.BaldiPlayer.guilt > 0f);
        Assert.True(ProgramHost.WaitFor(() => m.GetComponent<MinecraftSchoolDiscipline>().PunishmentCount == 1, 600));
        Assert.True(principal.officeDoor.lockTime > 0f);
    }

    [Fact]
    public void AWallTileAndACeilingTileAreMinedAndPutBack()
    {
        var m = ProgramHost.EnterSchool();
        var tiles = m.GetComponent<MinecraftSchoolTiles>();
        int whole = tiles.CommandTargets().Count();
        ProgramHost.Chat("/gamemode creative");
        // Two blocks before an inner wall, facing it: the tile goes from both its faces.
        ProgramHost.Chat("/tp @s -12.0 0 14.0 0 0");
        ProgramHost.Input(Attack, "wait 5");
        Assert.Equal(whole - 2, tiles.CommandTargets().Count());
        // Walk onto the tile that fell, come back, and put it in its place.
        ProgramHost.Input("down W", "wait 40", "up W", "wait 5");
        Assert.StartsWith("school:wall_tile_", Slot(m, 0).id);
        ProgramHost.Chat("/tp @s -12.0 0 14.0 0 0");
        ProgramHost.Input(Use, "wait 5");
        Assert.Equal(whole, tiles.CommandTargets().Count());
        // Straight up, the ceiling: its tile falls at the player's feet.
        ProgramHost.Chat("/tp @s 0 0 0 0 -90");
        ProgramHost.Input(Attack, "wait 100");
        Assert.Equal(whole - 1, tiles.CommandTargets().Count());
        // The tile may come down through the hole or land on the ceiling beside it: the player flies to where it lies.
        Vector3 tile = MinecraftDroppedItem.All.Single(d => d.stack.id.StartsWith("school:ceiling_tile_")).transform.position;
        ProgramHost.Chat(FormattableString.Invariant($"/tp @s {tile.x / 2.5f:F2} {tile.y / 2.5f:F2} {tile.z / 2.5f:F2}"));
        ProgramHost.Input("wait 40");
        ProgramHost.Chat("/tp @s 0 0 0 0 -90");
        Assert.Contains(Enumerable.Range(0, 9), i => Slot(m, i).id.StartsWith("school:ceiling_tile_"));
        ProgramHost.Input("key Alpha" + (1 + Enumerable.Range(0, 9).First(i => Slot(m, i).id.StartsWith("school:ceiling_tile_"))), Use, "wait 5");
        Assert.Equal(whole, tiles.CommandTargets().Count());
    }

    [Fact]
    public void OnNormalAHostileMobSpawnsOutOfSightOnceTheChaseHasStarted()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftEntityWorld>();
        Assert.Equal(MinecraftPlayerStats.Difficulty.Normal, m.GetComponent<MinecraftPlayerStats>().difficulty);
        StartTheChase();
        // In creative Baldi lets the player be, who waits where he stands.
        ProgramHost.Chat("/gamemode creative");
        Assert.True(ProgramHost.WaitFor(() => world.NaturalSpawnCount > 0, 9600));
        MinecraftEntityWorld.Actor mob = world.Actors.Single(a => a.NativeClone == null && a.definition.hostile);
        Vector3 eye = m.transform.position + Vector3.up * 4f, toMob = mob.health.FeetPosition + Vector3.up * 2f - eye;
        Assert.InRange(new Vector2(toMob.x, toMob.z).magnitude, 60f, 160f);
        Assert.Contains(Physics.RaycastAll(eye, toMob, toMob.magnitude), h => h.collider.name == "Wall");
    }

    [Fact]
    public void AStudentDeskIsMinedCarriedAndPlacedBack()
    {
        var m = ProgramHost.EnterSchool();
        ProgramHost.Chat("/gamemode creative");
        GameObject[] Desks() => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "StudentDesk").Select(t => t.gameObject).ToArray();
        Assert.Equal(2, Desks().Length);
        // Two blocks to the side of a desk, looking 40 degrees down onto it.
        ProgramHost.Chat("/tp @s 6.0 0 -4.0 -90 40");
        ProgramHost.Input(Attack, "wait 5");
        Assert.Single(Desks());
        // Walk onto it, come back and set it on the floor before the player.
        ProgramHost.Input("down W", "wait 40", "up W", "wait 5");
        Assert.Equal("school:student_desk", Slot(m, 0).id);
        ProgramHost.Chat("/tp @s 6.0 0 -4.0 -90 40");
        ProgramHost.Input(Use, "wait 5");
        Assert.Equal(2, Desks().Length);
    }
}
