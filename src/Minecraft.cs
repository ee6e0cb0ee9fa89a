/*
 * Works out the track shape of each rail cell from its neighbours and keeps neighbouring rails'
 * connection lists in step when a rail is placed. MinecraftRailState holds a cell position, a
 * shape string and the cells its ends point at, and reads and writes the grid only through IWorld.
 * Place checks the four horizontal sides, picks a straight, curved or sloped shape and rebuilds
 * its own connections. When the rail is new or its shape changed, it pushes the shape to the world
 * and lets each accepting neighbour reshape itself through ConnectTo. MinecraftMinecart is a
 * component that reports its transform position once Owner and Data are both assigned.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class MinecraftMinecart : MonoBehaviour
{
    public MinecraftRails Owner;
    public MinecraftRails.Cart Data;

    /// <summary>
    /// Returns Vector3.zero until both Owner and Data are set, and the transform's world position
    /// after that.
    /// </summary>
    public Vector3 FeetPosition
    {
        get
        {
            if (Owner == null || Data == null)
            {
                return Vector3.zero;
            }
            return transform.position;
        }
    }
}

public sealed class MinecraftRailState
{
    /// <summary>
    /// Rail treats a null from GetRail as an empty cell.
    /// </summary>
    public interface IWorld
    {
        MinecraftRailState GetRail(Vector3Int position);
        void SetShape(Vector3Int position, string shape);
    }

    private readonly IWorld world;

    public readonly Vector3Int Position;
    /// <summary>
    /// Only Place and ConnectTo change the shape after construction, and both pass the new value to
    /// IWorld.SetShape.
    /// </summary>
    public string Shape { get; private set; }
    /// <summary>
    /// Rails with this flag never take the four curved shapes, in either Place or ConnectTo.
    /// </summary>
    public readonly bool IsStraight;
    /// <summary>
    /// Cells the rail's ends point at. UpdateConnections fills in exactly two,
    /// RemoveSoftConnections can drop some, and ConnectTo appends without rebuilding.
    /// </summary>
    public readonly List<Vector3Int> Connections =
        new List<Vector3Int>();

    public MinecraftRailState(
        IWorld world,
        Vector3Int position,
        bool straight,
        string shape)
    {
        this.world = world;
        Position = position;
        IsStraight = straight;
        Shape = shape;
        // The constructor sets up connections from the given shape but does not tell the world.
        UpdateConnections(shape);
    }

    /// <summary>
    /// These are the shape strings handled by UpdateConnections and Exits, where north_south is the
    /// default case.
    /// </summary>
    public static readonly string[] Shapes =
    {
        "north_south",
        "east_west",
        "ascending_east",
        "ascending_west",
        "ascending_north",
        "ascending_south",
        "south_east",
        "south_west",
        "north_west",
        "north_east"
    };

    /// <summary>
    /// North is negative z and south is positive z. West is negative x and east is positive x. U is
    /// one step up in y.
    /// </summary>
    private static readonly Vector3Int N = Vector3Int.back;
    private static readonly Vector3Int S = Vector3Int.forward;
    private static readonly Vector3Int W = Vector3Int.left;
    private static readonly Vector3Int E = Vector3Int.right;
    private static readonly Vector3Int U = Vector3Int.up;

    /// <summary>
    /// Clears the list and adds two cells. On an ascending shape the uphill exit is raised by one.
    /// For example, at (0,0,0) the shape ascending_east gives (-1,0,0) and (1,1,0). Any unknown
    /// string is treated as north_south.
    /// </summary>
    private void UpdateConnections(string shape)
    {
        Connections.Clear();
        Vector3Int exitA;
        Vector3Int exitB;
        switch (shape)
        {
            case "east_west":
                exitA = W;
                exitB = E;
                break;
            case "ascending_east":
                exitA = W;
                exitB = E + U;
                break;
            case "ascending_west":
                exitA = W + U;
                exitB = E;
                break;
            case "ascending_north":
                exitA = N + U;
                exitB = S;
                break;
            case "ascending_south":
                exitA = N;
                exitB = S + U;
                break;
            case "south_east":
                exitA = E;
                exitB = S;
                break;
            case "south_west":
                exitA = W;
                exitB = S;
                break;
            case "north_west":
                exitA = W;
                exitB = N;
                break;
            case "north_east":
                exitA = E;
                exitB = N;
                break;
            default:
                exitA = N;
                exitB = S;
                break;
        }
        Connections.Add(Position + exitA);
        Connections.Add(Position + exitB);
    }

    /// <summary>
    /// Checks the same level first, then one above, then one below, so rails on a slope are still
    /// found.
    /// </summary>
    private MinecraftRailState Rail(Vector3Int position)
    {
        return world.GetRail(position)
            ?? world.GetRail(position + U)
            ?? world.GetRail(position - U);
    }

    /// <summary>
    /// Compares only x and z, so a stored cell at the wrong height still counts as a match.
    /// </summary>
    private bool HasConnection(Vector3Int position)
    {
        return Connections.Exists(p =>
            p.x == position.x && p.z == position.z);
    }

    /// <summary>
    /// Accepts a rail that one of its ends already points at, or any rail when it does not hold
    /// exactly two connections, meaning it has a free end.
    /// </summary>
    private bool CanConnectTo(MinecraftRailState rail)
    {
        return HasConnection(rail.Position) || Connections.Count != 2;
    }

    /// <summary>
    /// Keeps only links that the other rail returns, and replaces the stored cell with that rail's
    /// real position to fix its height. The i-- after RemoveAt makes the loop visit the element
    /// that moved down. For example, [(1,0,0),(-1,0,0)] with only a rail at (1,1,0) pointing back
    /// becomes [(1,1,0)].
    /// </summary>
    private void RemoveSoftConnections()
    {
        for (var i = 0; i < Connections.Count; i++)
        {
            var other = Rail(Connections[i]);
            if (other != null && other.HasConnection(Position))
            {
                Connections[i] = other.Position;
            }
            else
            {
                Connections.RemoveAt(i--);
            }
        }
    }

    /// <summary>
    /// This has a side effect: it trims the neighbour's connections before asking whether it
    /// accepts this rail.
    /// </summary>
    private bool HasNeighborRail(Vector3Int position)
    {
        var rail = Rail(position);
        if (rail == null)
        {
            return false;
        }
        rail.RemoveSoftConnections();
        return rail.CanConnectTo(this);
    }

    /// <summary>
    /// Only straight shapes get a slope. If both ends have a raised rail, the later check wins, so
    /// south beats north and west beats east. A null shape is passed through unchanged.
    /// </summary>
    private string Slopes(string shape)
    {
        if (shape == "north_south")
        {
            if (world.GetRail(Position + N + U) != null)
            {
                shape = "ascending_north";
            }
            if (world.GetRail(Position + S + U) != null)
            {
                shape = "ascending_south";
            }
        }
        if (shape == "east_west")
        {
            if (world.GetRail(Position + E + U) != null)
            {
                shape = "ascending_east";
            }
            if (world.GetRail(Position + W + U) != null)
            {
                shape = "ascending_west";
            }
        }
        return shape;
    }

    /// <summary>
    /// Reshapes this rail after the placed rail is added. If both axes are present, east_west
    /// overrides north_south. A curve is chosen only when exactly two perpendicular sides match.
    /// The list is not rebuilt from the new shape.
    /// </summary>
    private void ConnectTo(MinecraftRailState rail)
    {
        Connections.Add(rail.Position);
        var north = HasConnection(Position + N);
        var south = HasConnection(Position + S);
        var west = HasConnection(Position + W);
        var east = HasConnection(Position + E);
        string shape = null;
        if (north || south)
        {
            shape = "north_south";
        }
        if (west || east)
        {
            shape = "east_west";
        }
        if (!IsStraight)
        {
            if (south && east && !north && !west) { shape = "south_east"; }
            if (south && west && !north && !east) { shape = "south_west"; }
            if (north && west && !south && !east) { shape = "north_west"; }
            if (north && east && !south && !west) { shape = "north_east"; }
        }
        // The shape is null only when no horizontal side matched.
        Shape = Slopes(shape) ?? "north_south";
        world.SetShape(Position, Shape);
    }

    public MinecraftRailState Place(
        bool hasSignal,
        bool first,
        string defaultShape)
    {
        // Each of these calls may change the neighbour's connection list.
        var north = HasNeighborRail(Position + N);
        var south = HasNeighborRail(Position + S);
        var west = HasNeighborRail(Position + W);
        var east = HasNeighborRail(Position + E);
        var ns = north || south;
        var ew = west || east;
        var se = south && east;
        var sw = south && west;
        var nw = north && west;
        var ne = north && east;
        string shape = null;
        // First pass: a single axis, or exactly two perpendicular sides that form a curve.
        if (ns && !ew) { shape = "north_south"; }
        if (ew && !ns) { shape = "east_west"; }
        if (!IsStraight)
        {
            if (se && !north && !west) { shape = "south_east"; }
            if (sw && !north && !east) { shape = "south_west"; }
            if (nw && !south && !east) { shape = "north_west"; }
            if (ne && !south && !west) { shape = "north_east"; }
        }
        // Fallback for when both axes have rails. Later assignments win, so with a signal the
        // order of preference is north_west, north_east, south_west, south_east. Without a signal
        // the order is reversed. For example, with all four sides present, hasSignal gives
        // north_west and no signal gives south_east.
        if (shape == null)
        {
            if (ns && ew) { shape = defaultShape; }
            else if (ns) { shape = "north_south"; }
            else if (ew) { shape = "east_west"; }
            if (!IsStraight)
            {
                if (hasSignal)
                {
                    if (se) { shape = "south_east"; }
                    if (sw) { shape = "south_west"; }
                    if (ne) { shape = "north_east"; }
                    if (nw) { shape = "north_west"; }
                }
                else
                {
                    if (nw) { shape = "north_west"; }
                    if (ne) { shape = "north_east"; }
                    if (sw) { shape = "south_west"; }
                    if (se) { shape = "south_east"; }
                }
            }
        }
        // With no neighbours the shape is still null, so defaultShape is used without a slope.
        shape = Slopes(shape) ?? defaultShape;
        var changed = Shape != shape;
        Shape = shape;
        UpdateConnections(shape);
        // The first flag forces the world update and neighbour pass even when the shape is
        // unchanged. Neighbours reshape through ConnectTo, which does not call Place again.
        if (first || changed)
        {
            world.SetShape(Position, Shape);
            foreach (var connect in Connections)
            {
                var rail = Rail(connect);
                if (rail == null) { continue; }
                rail.RemoveSoftConnections();
                if (rail.CanConnectTo(this))
                {
                    rail.ConnectTo(this);
                }
            }
        }
        return this;
    }

    /// <summary>
    /// Counts the horizontal sides that have a rail at the same level, above or below, giving a
    /// result from 0 to 4.
    /// </summary>
    public int PotentialConnections()
    {
        var count = 0;
        foreach (var p in new[] { N, S, W, E })
        {
            if (Rail(Position + p) != null)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Gives exit offsets relative to the cell. For ascending shapes the downhill end is lowered by
    /// one, and the uphill end is not raised. For example, ascending_east gives (-1,-1,0) and
    /// (1,0,0).
    /// </summary>
    public static void Exits(string shape, out Vector3Int exitA,
        out Vector3Int exitB)
    {
        switch (shape)
        {
            case "east_west":
                exitA = W;
                exitB = E;
                return;
            case "ascending_east":
                exitA = W - U;
                exitB = E;
                return;
            case "ascending_west":
                exitA = W;
                exitB = E - U;
                return;
            case "ascending_north":
                exitA = N;
                exitB = S - U;
                return;
            case "ascending_south":
                exitA = N - U;
                exitB = S;
                return;
            case "south_east":
                exitA = S;
                exitB = E;
                return;
            case "south_west":
                exitA = S;
                exitB = W;
                return;
            case "north_west":
                exitA = N;
                exitB = W;
                return;
            case "north_east":
                exitA = N;
                exitB = E;
                return;
            default:
                exitA = N;
                exitB = S;
                break;
        }
    }
}
