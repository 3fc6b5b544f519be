/*
 * Plain data containers for a generated level: MountainLayout gathers terrain grids, the route
 * graph, props, bridges, stairs, structures, water and many lists of marked positions, while the
 * smaller types each describe one item. The only behaviour is in RouteNodes, which filters Nodes
 * to main ones, ZoneAt, which maps z onto the zone bounds, ToString on RouteNode, and the box
 * corners of StructPiece. Collections are readonly fields filled in place by whoever builds the
 * layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// <summary>
    /// Everything authored for the optional Sakura Sanctuary LEVEL: terrain,
    /// quest spine, props, bridges, waterfalls, structures, loot spots and
    /// traps.
    /// </summary>
    public sealed class MountainLayout
    {
        // Generator input
        public HeightGrid Terrain;
        public HeightGrid Petals;
        public float[] TerraceYY;
        public float[] TerraceRiser;
        public float[] TerraceLevels;
        public float[] WaterY;
        public Vector2[] ColumnSnap;
        public bool[] Terraced;
        public Vector3 StartPoint, EndPoint;
        /// <summary>
        /// Null until assigned, so a layout can carry no statue position.
        /// </summary>
        public Vector3? Statue;

        /// Yaw of the statue about world +Y.
        public float StatueYaw;

        public ulong Seed;
        public LogPool Pool;
        public Vector3? ForestRest;

        public bool[] PassageWay;
        public Vector3? ShrineApproach;
        public Vector3? ShrineCenter;
        public float ApproachY;

        public bool ForestLifted;

        public bool RouteValid;
        public Vector3 StuckAt;
        public float RouteMaxClimb;
        public int RouteClimbs;

        public bool Onsen;

        public Vector3? Goshinboku = null;

        public Func<float, float, float> CragDensity;
        public Func<float, float, int> CragKind;
        public GrottoPlan Grotto;

        /// <summary>
        /// Lazily yields the position of each node whose Main is set, in Nodes order. It is
        /// re-evaluated on every enumeration, and adding to Nodes while enumerating makes the List
        /// enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerable<Vector3> RouteNodes { get { foreach (var n in Nodes) if (n.Main) yield return n.Pos; } }

        /// Which part of the adventure a given world z is in.
        public Zone ZoneAt(float z, float y)
        {
            // Thresholds are tested in ascending order and y is ignored, so the result holds only
            // while ZForest < ZValley < ZGorge < ZGardens. With the defaults, z = 200 gives Valley
            // and z = 264 gives Gardens, since each bound is exclusive. Anything from 323 up, ZEnd
            // included, gives Temple.
            if (z < ZForest)   return Zone.Threshold;
            if (z < ZValley)   return Zone.Valley;
            if (z < ZGorge)    return Zone.Gorge;
            if (z < ZGardens)  return Zone.Gardens;
            return Zone.Temple;
        }

        /// <summary>
        /// Each collection here is a readonly field created at construction, so it is never null
        /// and is filled in place; only the reference is fixed, not the contents.
        /// </summary>
        public readonly List<RouteNode> Nodes = new List<RouteNode>();
        public readonly List<RouteLink> Links = new List<RouteLink>();
        public readonly List<Placement> Props = new List<Placement>();
        public readonly List<BridgePlan> Bridges = new List<BridgePlan>();
        public readonly List<StairPlan> Stairs = new List<StairPlan>();
        public readonly List<StructPiece> Structures = new List<StructPiece>();
        public readonly WaterPlan Water = new WaterPlan();
        public readonly List<(string Name, Vector3 Eye, Vector3 Look)> Views = new List<(string, Vector3, Vector3)>();
        public readonly List<(Vector3 Pos, float Radius, Zone Zone)> ZoneMarks = new List<(Vector3, float, Zone)>();
        public readonly List<Vector3> LootSpots = new List<Vector3>();
        public readonly List<(Vector3 Pos, float R)> RewardSpots = new List<(Vector3, float)>();
        public readonly List<(int Trap, Vector3 Pos, float Yaw, float Y)> Traps = new List<(int, Vector3, float, float)>();
        public readonly List<(Vector3 Pos, Vector3 Size)>   Barriers = new List<(Vector3, Vector3)>();
        public readonly List<(Vector3 Pos, Vector3 Size)>   WindFaces = new List<(Vector3, Vector3)>();
        public readonly List<string> Report = new List<string>();

        // Zone boundaries on the mountain axis.
        public float ZForest  = 155, ZValley  = 214, ZGorge   = 264,
                     ZGardens = 323, ZEnd     = 352;

        public readonly List<Vector3> Waypoints = new List<Vector3>();

        public readonly List<Vector3> RoutePath = new List<Vector3>();

        public readonly List<List<Vector3>> AltRoutes = new List<List<Vector3>>();

        public readonly List<List<Vector3>> DeadEnds = new List<List<Vector3>>();

        /// <summary>
        /// Both default to NaN, and every ordered comparison with NaN is false, so a test such as z
        /// &gt;= PassageZ0 fails until real bounds are assigned.
        /// </summary>
        public float PassageZ0 = float.NaN, PassageZ1 = float.NaN;
        public readonly List<(Vector3 Pos, string Loc,
                              Vector2 XS, Vector2 ZS, Vector2 YS)> PassagePlaces
            = new List<(Vector3, string, Vector2, Vector2, Vector2)>();

        public readonly List<(Vector3 Pos, string Species)> Forage
            = new List<(Vector3, string)>();

        public string Variant = "";
        public string Theme = "spring";
        public readonly List<Vector3> Vents = new List<Vector3>();

        public readonly List<(Vector3 A, Vector3 B)> Lianas = new List<(Vector3, Vector3)>();

        public readonly List<(Vector3 Pos, Vector2 Off, float Amount)> Kusari
            = new List<(Vector3, Vector2, float)>();

        public readonly List<(Vector3 Pos, string Model)> Critters
            = new List<(Vector3, string)>();

        public float Hardness = 0.5f;
    }

    /// <summary>One node of the route.</summary>
    public sealed class RouteNode
    {
        public int Id;
        public Vector3 Pos;
        public Zone Zone;
        public bool Main;
        public string Note;
        /// <summary>
        /// Gives "#id Zone position note" with the position in Vector3.ToString form; a null Note
        /// just leaves a trailing space.
        /// </summary>
        public override string ToString() => $"#{Id} {Zone} {Pos} {Note}";
    }

    public sealed class RouteLink
    {
        public int From, To;
        public LinkKind Kind;
        public float Climb;
        public float Gap;
        public bool Main;
    }

    /// <summary>A single generated placement.</summary>
    public struct Placement
    {
        public string Model;
        public Vector3 Pos;
        public float Yaw;
        public float Scale;
        public float Tilt;
        public bool Collide;
        public byte Group;

        /// <summary>
        /// Placement is a struct, so items in Props are copies: changing a field on a value read
        /// from the list does nothing until it is written back. Omitted arguments give scale 1,
        /// collision on, group 1 and no tilt.
        /// </summary>
        public Placement(string model, Vector3 pos, float yaw, float scale = 1f, bool collide = true, byte group = 1, float tilt = 0f)
        { Model = model; Pos = pos; Yaw = yaw; Scale = scale; Collide = collide; Group = group; Tilt = tilt; }
    }

    /// <summary>One authored bridge.</summary>
    public sealed class BridgePlan
    {
        public Vector3 From, To;
        public string Style;
        public int Capacity;
        public bool Main;
    }

    public sealed class StructPiece
    {
        public string Kind;
        public string Material = "wood";
        public Vector3 Center;
        public Vector3 Size;
        public float Yaw;
        public bool Collide = true;
        public bool Broken;
        public int Hazard;
        public string Tag;

        /// <summary>
        /// Broken, Hazard and Tag are not set here and keep false, 0 and null until assigned.
        /// </summary>
        public StructPiece(string kind, Vector3 center, Vector3 size, string material = "wood", float yaw = 0f, bool collide = true)
        { Kind = kind; Center = center; Size = size; Material = material; Yaw = yaw; Collide = collide; }

        /// <summary>
        /// Corners of the axis-aligned box around Center; Yaw plays no part. Center (0, 1, 0) with
        /// Size (4, 2, 6) gives Min (-2, 0, -3) and Max (2, 2, 3).
        /// </summary>
        public Vector3 Min => Center - Size * 0.5f;
        public Vector3 Max => Center + Size * 0.5f;
    }

    public sealed class StairPlan
    {
        public readonly List<Vector3> Points = new List<Vector3>();
        public float Width = 2.4f;
        public string Style = "stone";
    }

    /// <summary>
    /// Rivers, falls and pools of the level.
    /// </summary>
    public sealed class WaterPlan
    {
        public readonly List<Vector3> River = new List<Vector3>();
        public readonly List<float> Width = new List<float>();
        public readonly List<(Vector3 Top, Vector3 Foot, float Width)> Falls = new List<(Vector3, Vector3, float)>();
        public readonly List<(Vector3 Pos, float Radius)> Pools = new List<(Vector3, float)>();
    }
}
