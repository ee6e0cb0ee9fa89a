/*
 * Decides whether a hit on a school NPC adds bullying guilt. This happens only in Minecraft mode
 * outside creative, spectator and adventure, and only while spoop mode runs with the principal
 * active. The guilt is added at most once per frame. EnterMode and ExitMode reset the frame guard.
 * The record methods keep the principal's last warning clip and count detentions.
 */
using UnityEngine;

public sealed class MinecraftSchoolDiscipline : MonoBehaviour
{
    public int PunishmentCount { get; private set; }
    public AudioClip LastWarning { get; private set; }
    private MinecraftIntegrationManager manager;
    private int lastReportFrame = -1;
    public void EnterMode() { lastReportFrame = -1; }
    public bool ReportHit(MinecraftNpcHealth victim)
    {
        // The manager is fetched again on each call, so a missing component just returns false.
        manager = GetComponent<MinecraftIntegrationManager>();
        if (manager == null || !manager.isMinecraftMode || manager.isCreative || manager.isSpectator || manager.isAdventure || victim == null || !victim.IsSchoolNpc || lastReportFrame == Time.frameCount)
            return false;
        var gc = manager.GameController;
        var principal = gc != null && gc.principal != null ? gc.principal.GetComponent<PrincipalScript>() : null;
        if (gc == null || !gc.spoopMode || principal == null || !principal.isActiveAndEnabled || manager.BaldiPlayer == null) return false;
        manager.BaldiPlayer.ResetGuilt("bullying", 1f);
        // Recording the frame makes further hits in the same frame return false, so one frame adds
        // guilt only once.
        lastReportFrame = Time.frameCount;
        return true;
    }
    public void RecordWarning(PrincipalScript principal) { LastWarning = principal.audNoBullying; }
    public void RecordDetention(PrincipalScript principal) { PunishmentCount++; }
    public void ExitMode() { lastReportFrame = -1; }
}
