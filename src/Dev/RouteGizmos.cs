/*
 * Builds debug geometry under the sanctuary root: a sphere at each layout node and a cylinder
 * along each link. Every piece has its collider destroyed, so nothing collides with it. Positions
 * are set locally inside a new RouteGizmos child, so the markers follow the root, and the four
 * unlit materials are created once and shared by all pieces.
 */
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Test-only markers: a ball on every route node and a line for every link, white for walk and stairs, yellow for
/// climbs, orange for drops, cyan for the rest.
/// </summary>
public static class RouteGizmos
{
    public static void Build(Game.SanctuaryState s)
    {
        var root = new GameObject("RouteGizmos");
        // worldPositionStays false leaves the child at the root's origin, so node positions below
        // act as root-local coordinates.
        root.transform.SetParent(s.Root.transform, false);
        var shader = Shader.Find("Universal Render Pipeline/Unlit");
        Material Mat(Color c)
        {
            var m = new Material(shader); m.SetColor("_BaseColor", c); return m;
        }
        var walk = Mat(Color.white); var climb = Mat(Color.yellow);
        var other = Mat(Color.cyan); var drop = Mat(new Color(1f, 0.5f, 0f));

        foreach (var n in s.Layout.Nodes)
        {
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(root.transform, false);
            ball.transform.localPosition = n.Pos + Vector3.up * 0.6f;
            ball.transform.localScale = Vector3.one * 0.5f;
            // Every node ball uses the white material, whatever its links are.
            ball.GetComponent<Renderer>().sharedMaterial = walk;
        }
        foreach (var l in s.Layout.Links)
        {
            var a = s.Layout.Nodes[l.From].Pos + Vector3.up * 0.6f;
            var b = s.Layout.Nodes[l.To].Pos + Vector3.up * 0.6f;
            var bar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(bar.GetComponent<Collider>());
            bar.transform.SetParent(root.transform, false);
            bar.transform.localPosition = (a + b) * 0.5f;
            // Turns the cylinder's local up axis toward b, so its length runs along the link.
            bar.transform.localRotation = Quaternion.FromToRotation(Vector3.up, (b - a).normalized);
            // Unity's cylinder primitive is 2 units tall, so a y scale of half the distance spans
            // a to b; nodes 4 m apart give a y scale of 2.
            bar.transform.localScale = new Vector3(0.12f, (b - a).magnitude * 0.5f, 0.12f);
            bar.GetComponent<Renderer>().sharedMaterial =
                l.Kind == LinkKind.Climb ? climb : l.Kind == LinkKind.Drop ? drop :
                l.Kind == LinkKind.Walk || l.Kind == LinkKind.Stairs ? walk : other;
        }
    }
}
