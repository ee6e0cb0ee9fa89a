/*
 * For each school NPC with a NavMeshAgent, widens the area mask to include floor area 0 and route
 * area 3 and sets the route cost to 1. On every late update it sets the floor cost to 30, or to 1
 * while the NPC chases the player close to the integration manager's position. The original mask
 * and costs are saved on first use and restored when Minecraft mode, navmesh data or school status
 * go away, and on disable or destroy. After each cost change, the current destination is requested
 * again so the path is replanned.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Lets an NPC use both the hallway route area and the open floor, with the
/// open floor made expensive except during close pursuit of the player.
/// </summary>
[DefaultExecutionOrder(250)]
[DisallowMultipleComponent]
public sealed class MinecraftSchoolNpcNavigation:MonoBehaviour
{
    const int FloorArea=0,RouteArea=3;
    /// <summary>
    /// Pursuit uses hysteresis: it starts within 15 units horizontally and ends only beyond 20, so
    /// an NPC hovering near one threshold does not flip costs and repath every frame.
    /// </summary>
    const float RouteCost=1f,DistantFloorCost=30f,CloseDistance=15f,LeaveDistance=20f;

    NavMeshAgent agent;
    MinecraftNpcHealth health;
    BaldiScript baldi;
    PrincipalScript principal;
    PlaytimeScript playtime;
    FirstPrizeScript firstPrize;
    CraftersScript crafters;
    bool applied,closePursuit;
    int originalMask;
    float originalFloorCost,originalRouteCost;

    /// <summary>
    /// Adds the component only to school NPCs that have an agent; if it is already present, nothing
    /// happens.
    /// </summary>
    public static void Ensure(MinecraftNpcHealth npc)
    {
        if(npc==null||!npc.IsSchoolNpc||npc.GetComponent<NavMeshAgent>()==null)return;
        if(npc.GetComponent<MinecraftSchoolNpcNavigation>()==null)
            npc.gameObject.AddComponent<MinecraftSchoolNpcNavigation>();
    }

    void Awake()
    {
        agent=GetComponent<NavMeshAgent>();
        health=GetComponent<MinecraftNpcHealth>();
        baldi=GetComponent<BaldiScript>();
        principal=GetComponent<PrincipalScript>();
        playtime=GetComponent<PlaytimeScript>();
        firstPrize=GetComponent<FirstPrizeScript>();
        crafters=GetComponent<CraftersScript>();
    }

    void LateUpdate()
    {
        MinecraftIntegrationManager network=MinecraftIntegrationManager.Instance;
        if(agent==null||health==null||!health.IsSchoolNpc||network==null||
           !network.isMinecraftMode||!MinecraftSchoolNavigationData.IsAvailable)
        {
            Restore();return;
        }
        // In these states costs are neither changed nor restored, so the last setup stays until an
        // update is possible again.
        if(network.WorldPaused||!health.IsAvailable||health.IsDead||health.IsMounted||
           health.PhysicsOwnsMotion||!agent.isActiveAndEnabled||!agent.updatePosition)return;

        Vector3 toHost=network.transform.position-transform.position;toHost.y=0;
        float limit=closePursuit?LeaveDistance:CloseDistance;
        bool close=IsChasingPlayer()&&toHost.sqrMagnitude<=limit*limit;
        // Once applied, this returns early unless the close state changed, so cost changes and
        // repaths happen only on transitions.
        if(applied&&close==closePursuit)return;

        if(!applied)
        {
            // Originals are saved once per application and before any change, so Restore can put
            // back the agent's own values.
            originalMask=agent.areaMask;
            originalFloorCost=agent.GetAreaCost(FloorArea);
            originalRouteCost=agent.GetAreaCost(RouteArea);
            applied=true;
            // keep normal inter-area travel valid while route costs decide
            // ordinary hallway behavior.
            agent.areaMask=originalMask|(1<<FloorArea)|(1<<RouteArea);
            agent.SetAreaCost(RouteArea,RouteCost);
        }
        closePursuit=close;
        agent.SetAreaCost(FloorArea,closePursuit?RouteCost:DistantFloorCost);
        RepathCurrentDestination();
    }

    /// <summary>
    /// True if any attached NPC script is active and its flags show pursuit. Playtime also needs
    /// playCool at or below zero and no jumpRope on its ps, and First Prize needs crazyTime at or
    /// below zero.
    /// </summary>
    bool IsChasingPlayer()
    {
        if(baldi!=null&&baldi.isActiveAndEnabled&&baldi.db)return true;
        if(principal!=null&&principal.isActiveAndEnabled&&principal.angry)return true;
        if(playtime!=null&&playtime.isActiveAndEnabled&&playtime.playerSeen&&
           playtime.playCool<=0&&(playtime.ps==null||!playtime.ps.jumpRope))return true;
        if(firstPrize!=null&&firstPrize.isActiveAndEnabled&&firstPrize.playerSeen&&
           firstPrize.crazyTime<=0)return true;
        return crafters!=null&&crafters.isActiveAndEnabled&&crafters.angry;
    }

    void RepathCurrentDestination()
    {
        // request the current destination again so the new area costs apply
        if(!agent.isActiveAndEnabled||!agent.isOnNavMesh||!agent.hasPath||agent.pathPending)return;
        Vector3 target=agent.destination;
        // The destination is resent only when all its components are finite; a NaN or infinite
        // destination is left alone.
        if(!float.IsNaN(target.x)&&!float.IsInfinity(target.x)&&
           !float.IsNaN(target.y)&&!float.IsInfinity(target.y)&&
           !float.IsNaN(target.z)&&!float.IsInfinity(target.z))agent.SetDestination(target);
    }

    /// <summary>
    /// Clears the flags first so the next application saves fresh originals; with no agent, only
    /// the flags are reset.
    /// </summary>
    void Restore()
    {
        if(!applied)return;
        applied=false;closePursuit=false;
        if(agent==null)return;
        agent.areaMask=originalMask;
        agent.SetAreaCost(FloorArea,originalFloorCost);
        agent.SetAreaCost(RouteArea,originalRouteCost);
    }

    void OnDisable(){Restore();}
    void OnDestroy(){Restore();}
}
