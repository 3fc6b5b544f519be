/*
 * Dev-mode routines that an AutoDriver runs as coroutines to capture screenshots and text notes
 * about the sanctuary and its items. Most of them jump to the sanctuary's slot segment and wait
 * until it is current, then warp the player or place a camera and call Shots.Take. Results are
 * reported through d.Note. Waits use WaitForSecondsRealtime, so they are not affected by
 * Time.timeScale. InputOverride is a Harmony postfix that replaces the sampled player input with
 * its static fields while Active is set and dev mode is on; Release clears them all. IconShots and
 * Items031Test both change DayNightManager.timeOfDay and leave it changed when they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace SakuraSanctuary.Dev;

/// <summary>Candidate icon shots of the sanctuary's landmarks, each at three times of day.</summary>
public static class IconShots
{
    /// <summary>
    /// Builds a list of camera views in world space, then shoots each view at three times of day.
    /// It ends early with a note if no sanctuary is loaded.
    /// </summary>
    public static IEnumerator Run(AutoDriver d)
    {
        var s = Game.SanctuaryRuntime.Current;
        if (s == null) { d.Note("icon: no sanctuary"); yield break; }
        var slot = Game.SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        // WaitFor is given 30 s to see the slot become the current segment; the extra 4 s
        // afterwards gives the segment time to settle before any positions are read.
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(4f);

        var L = s.Layout;
        Vector3 summit = s.Frame.ToWorld(L.EndPoint);
        Vector3 along = s.Frame.Rotation * Vector3.forward;

        // candidate views; saved to disk for the human to pick from
        var views = new List<(string name, Vector3 eye, Vector3 at)>();
        // k caps the ancient trees at four, giving at most eight tree views, each named by its
        // index.
        int k = 0;
        foreach (var p in L.Props)
            if (p.Model.StartsWith("sakura_ancient") && k < 4)
            {
                Vector3 pw = s.Frame.ToWorld(p.Pos);
                // The direction to the summit is flattened to the horizontal plane before
                // normalizing, so the camera offsets stay level. A tree directly below the summit
                // would give a zero vector here.
                Vector3 toward = summit - pw; toward.y = 0; toward.Normalize();
                // behind the trunk, looking past it toward the summit
                views.Add(($"tree{k}", pw - toward * 30f + Vector3.up * 4f, pw + toward * 20f + Vector3.up * 16f));
                // from off to one side, looking up into the blossom
                views.Add(($"tree{k}b", pw - toward * 22f + Vector3.Cross(Vector3.up, toward) * 14f + Vector3.up * 3f, pw + Vector3.up * 12f));
                k++;
            }
        foreach (var p in L.Props)
            if (p.Model.StartsWith("rock_arch"))
            {
                Vector3 pw = s.Frame.ToWorld(p.Pos);
                // An arch's facing is its yaw applied inside the sanctuary frame's rotation. The
                // camera sits 16 m back along that facing and looks at a point 7 m above the arch.
                // Every arch view is named "arch".
                var dir = s.Frame.Rotation * Quaternion.Euler(0, p.Yaw, 0) * Vector3.forward;
                views.Add(("arch", pw - dir * 16f + Vector3.up * 2f, pw + Vector3.up * 7f));
            }
        views.Add(("temple", summit - along * 70f + Vector3.up * 2f, summit + Vector3.up * 14f));
        // The mountain view looks from 30 m behind and 25 m above the start point toward a fixed
        // point given in layout coordinates.
        views.Add(("mountain", s.Frame.ToWorld(L.StartPoint) - along * 30f + Vector3.up * 25f, s.Frame.ToWorld(new Vector3(0, 150, 230))));

        var dn = DayNightManager.instance;
        // each candidate at three times of day: petals and sky read completely differently
        foreach (var (time, tag) in new[] { (10.5f, "day"), (17.6f, "gold"), (22.5f, "night") })
        {
            dn.timeOfDay = time;
            // After each time change, 9 s pass before any shot so the sky and lighting can update.
            yield return new WaitForSecondsRealtime(9f);
            foreach (var (name, eye, at) in views)
            {
                // The player is warped 1.4 m below the eye point, which puts the camera roughly at
                // head height. The 1.5 s wait lets the area around the new position load before
                // the shot.
                DevTools.WarpLocal(eye + Vector3.down * 1.4f);
                yield return new WaitForSecondsRealtime(1.5f);
                // Each shot is 1024 by 1024 with a 55 degree field of view. The file name joins
                // the view name and the time tag, for example icon_tree0b_gold.
                Shots.Take("icon_" + name + "_" + tag, eye, at, 1024, 1024, 55f, hide: true);
            }
        }
        // The count is views.Count times three because each view is shot once per time of day.
        // With four trees, one arch, the temple and the mountain there are 11 views, which gives
        // 33 shots.
        d.Note($"icon: {views.Count * 3} candidates");
    }
}

/// <summary>
/// Harmony runs the Postfix after CharacterInput.Sample, so the values written there replace
/// whatever the real devices produced for that frame.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(CharacterInput), "Sample")]
public static class InputOverride
{
    /// <summary>
    /// Input is overridden only while Active is true and Plugin.DevMode is also true.
    /// </summary>
    public static bool Active;
    public static Vector2 Move;
    public static bool Sprint, Jump, Interact, UsePrimary;

    static void Postfix(CharacterInput __instance)
    {
        // When the override is off, the game's own sampled input is left untouched.
        if (!Active || !Plugin.DevMode) return;
        __instance.movementInput = Move;
        __instance.sprintIsPressed = Sprint;
        // Sprint sets both the held flag and the pressed-this-frame flag on every sample while it
        // is true.
        __instance.sprintWasPressed = Sprint;
        __instance.jumpWasPressed = Jump;
        __instance.jumpIsPressed = Jump;
        __instance.interactIsPressed = Interact;
        // crouch while standing within reach of slick moss
        if (CrouchNearMoss)
        {
            var ch = Character.localCharacter;
            bool onMoss = false;
            if (ch != null) foreach (var m in Game.SlickMoss.All)
                    if (m != null && (m.transform.position - ch.Center).sqrMagnitude < (m.Radius + 2.5f) * (m.Radius + 2.5f)) { onMoss = true; break; }
            __instance.crouchIsPressed = onMoss;
        }
        // The pressed and released flags come from edge detection against the value of the
        // previous sample. The pressed flag is true only on the first sample after UsePrimary
        // turns on, and the released flag only on the first sample after it turns off.
        __instance.usePrimaryWasPressed = UsePrimary && !_wasPrimary;
        __instance.usePrimaryIsPressed = UsePrimary;
        __instance.usePrimaryWasReleased = !UsePrimary && _wasPrimary;
        _wasPrimary = UsePrimary;
        // Jump is cleared after it is applied, so each time a caller sets it the character gets a
        // jump press for one sample only.
        Jump = false;
    }
    /// <summary>
    /// Holds UsePrimary from the previous sample and is used only for the edge detection above.
    /// </summary>
    static bool _wasPrimary;

    /// <summary>
    /// Also resets _wasPrimary, so the next session does not begin with a stale released edge.
    /// </summary>
    public static void Release() { Active = false; Move = Vector2.zero; UsePrimary = Interact = Jump = Sprint = _wasPrimary = false; }

    /// <summary>Crouch automatically while within reach of slick moss.</summary>
    public static bool CrouchNearMoss = true;
}

/// <summary>
/// Dumps every item in the game's item database: key, object name, UIData texts, rigidbody mass,
/// carry weight, tags, uses and component list, with the public fields of Action_, Parasol,
/// Lantern and Item components, the child hierarchy and each inventory icon as a PNG.
/// </summary>
public static class ItemDump
{
    /// <summary>
    /// Builds one text report in a StringBuilder while saving icons as it goes, then writes the
    /// report to items.txt in Shots.Folder/itemdump.
    /// </summary>
    public static IEnumerator Run(AutoDriver d)
    {
        // walk the game's own item database
        yield return new WaitForSecondsRealtime(2f);
        var db = SingletonAsset<ItemDatabase>.Instance;
        var sb = new StringBuilder();
        // Items are ordered by key so the report has the same order from one run to the next. Null
        // items are skipped.
        var entries = db.itemLookup.OrderBy(k => k.Key);
        var outDir = Path.Combine(Shots.Folder, "itemdump");
        Directory.CreateDirectory(outDir);
        foreach (var entry in entries)
        {
            var item = entry.Value;
            if (item == null) continue;
            var go = item.gameObject;
            sb.AppendLine($"## {entry.Key} {go.name}  ui='{item.UIData?.itemName}' main='{item.UIData?.mainInteractPrompt}' second='{item.UIData?.secondaryInteractPrompt}' mass {go.GetComponent<Rigidbody>()?.mass} carryWeight {item.carryWeight} tags {item.itemTags} usingTime {item.totalUses}");
            foreach (var c in go.GetComponents<Component>())
            {
                if (c == null) continue;
                var t = c.GetType();
                sb.Append($"   {t.Name}");
                if (t.Name.StartsWith("Action_") || t.Name == "Parasol" || t.Name == "Lantern" || t.Name == "Item")
                {
                    sb.Append(" {");
                    // Only public instance fields declared on the component's own type are listed;
                    // inherited fields are left out.
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        // A field that throws on read is printed with an empty value.
                        object v = null; try { v = f.GetValue(c); } catch { }
                        // Unity objects are printed by name. A destroyed object compares equal to
                        // null under Unity's overloaded ==, so it prints as "null".
                        if (v is UnityEngine.Object uo) v = uo == null ? "null" : uo.name;
                        sb.Append($" {f.Name}={v}");
                    }
                    sb.Append(" }");
                }
                sb.AppendLine();
            }
            // child hierarchy, with meshes
            foreach (Transform child in go.transform) Dump(child, 0, sb);
            // each item's inventory icon
            var tex = item.UIData?.icon;
            if (tex != null)
            {
                try
                {
                    // The icon is copied through a temporary render target and read back with
                    // ReadPixels. This works even when the source texture cannot be read from the
                    // CPU.
                    var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                    Graphics.Blit(tex, rt);
                    var prev = RenderTexture.active;
                    RenderTexture.active = rt;
                    var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                    copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0); copy.Apply();
                    // The previously active render texture is restored before the temporary one is
                    // released. Any exception in this block is written into the report instead of
                    // ending the dump.
                    RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
                    File.WriteAllBytes(Path.Combine(outDir, $"{entry.Key}_{go.name}.png"), copy.EncodeToPNG());
                }
                catch (Exception e) { sb.AppendLine($"   icon failed {e.Message}"); }
            }
        }
        sb.AppendLine($"languages: {string.Join(",", System.Enum.GetNames(typeof(LocalizedText.Language)))}");
        // The parasol name row is added only if the localization table holds that key.
        if (LocalizedText.mainTable.TryGetValue("NAME_PARASOL", out var rows))
            sb.AppendLine($"NAME_PARASOL: {string.Join(" | ", rows)}");
        File.WriteAllText(Path.Combine(outDir, "items.txt"), sb.ToString());
        d.Note($"item dump: {db.itemLookup.Count} items -> {outDir}");
    }

    /// <summary>
    /// Writes one indented line per transform, with its components (Transform excluded), its local
    /// transform values and any shared mesh with its bounds.
    /// </summary>
    static void Dump(Transform tr, int depth, StringBuilder sb)
    {
        // Depth 0 is a direct child of the item, so at most five levels are written. Indentation
        // is 3 plus two spaces per level, which is 11 spaces at depth 4.
        if (depth > 4) return;
        string comps = string.Join(",", tr.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name));
        var mf = tr.GetComponent<MeshFilter>();
        sb.AppendLine($"{new string(' ', 3 + depth * 2)}- {tr.name} [{comps}] pos {tr.localPosition} rot {tr.localEulerAngles} scale {tr.localScale}{(mf != null && mf.sharedMesh != null ? $" mesh {mf.sharedMesh.name} bounds {mf.sharedMesh.bounds}" : "")}");
        foreach (Transform child in tr) Dump(child, depth + 1, sb);
    }
}

/// <summary>Checks for the 0.3.1 items: kokeshi, resin, tsukiyotake.</summary>
public static class Items031Test
{
    /// <summary>
    /// Formats a float with two decimals for the notes.
    /// </summary>
    static string F(float v) => v.ToString("F2");

    public static IEnumerator Run(AutoDriver d)
    {
        var s = Game.SanctuaryRuntime.Current;
        if (s == null) yield break;
        var slot = Game.SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(5f);
        // Petal storms are suspended for the rest of the run and are not switched back on by this
        // routine.
        Game.PetalStorm.Suspended = true;   // keep the frames calm
        var me = Character.localCharacter;
        var aff = me.refs.afflictions;

        d.Note($"items: registered kokeshi {Game.SakuraItems.Ready("SakuraKokeshi")}, resin {Game.SakuraItems.Ready("SakuraResin")}, tsukiyotake {Game.SakuraItems.Ready("SakuraTsukiyotake")}");
        // The count covers every loaded Item in the scene that is a tsukiyotake.
        int spawned = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Count(i => Game.SakuraItems.Is(i, "SakuraTsukiyotake"));
        d.Note($"tsukiyotake: {spawned} growing on this island");

        // Warps the player to the route point one fifth of the way along the route, for example
        // index 20 of 100, raised 1.2 m.
        DevTools.WarpLocal(s.Frame.ToWorld(s.Layout.RoutePath[s.Layout.RoutePath.Count / 5]) + Vector3.up * 1.2f);
        yield return new WaitForSecondsRealtime(2f);

        // Puts the camera 1.4 m in front of the player along the flat look direction and 0.4 m up,
        // aimed back at the player's chest.
        void Shot(string name)
        {
            var head = me.Center + me.data.lookDirection_Flat * 1.4f + Vector3.up * 0.4f;
            Shots.Take(name, head, me.Center + Vector3.up * 0.3f, 900, 600, 45f, hide: true);
        }

        // ---- kokeshi ------------------------------------------------------
        Game.ShrineItems.Give(me, "SakuraKokeshi");
        yield return new WaitForSecondsRealtime(2f);
        Shot("kokeshi_held");
        var k = me.data.currentItem;
        d.Note($"kokeshi: holding {(k != null ? k.name : "nothing")}, uses {(k != null ? k.totalUses : -1)}");
        d.Note($"kokeshi: uses data before {UsesData(k)}");
        // A uses value of -1 in the note above means nothing was held. UsesData is read before and
        // after the use so the notes show what the use changed.
        k?.FinishCastPrimary();                            // what the game calls when the use completes
        yield return new WaitForSecondsRealtime(0.2f);
        d.Note($"kokeshi: uses data right after {UsesData(k)}, item alive {k != null}");
        yield return new WaitForSecondsRealtime(3f);       // song + confetti + bow
        var doll = UnityEngine.Object.FindAnyObjectByType<Game.KokeshiSong>();
        d.Note($"kokeshi: set down {doll != null}{(doll != null ? $" {Vector3.Distance(doll.transform.position, me.Center):F1} m away" : "")}, item left in hand {me.data.currentItem?.name ?? "none"}");
        if (doll != null)
        {
            // close-up of the doll, then wait out its 45 s
            Vector3 dollPos = doll.transform.position;
            Shots.Take("kokeshi_set_down", dollPos + new Vector3(0.9f, 0.6f, 0.9f), dollPos + Vector3.up * 0.2f, 900, 600, 45f, hide: true);
            // The 46 s wait runs 1 s past the doll's 45 s so the null check comes after it should
            // be gone. The -1 shows when the doll reference is already null.
            yield return new WaitForSecondsRealtime(46f);
            d.Note($"kokeshi: sang {doll?.Sung ?? -1}x (expected 8), gone after 45 s {doll == null}");
        }

        // ---- resin ---------------------------------------------------------
        Game.ShrineItems.Give(me, "SakuraResin");
        yield return new WaitForSecondsRealtime(2f);
        Shot("resin_held");
        var r = me.data.currentItem;
        float mod0 = me.refs.climbing.climbSpeedMod;
        d.Note($"resin: holding {(r != null ? r.name : "nothing")}, uses {(r != null ? r.totalUses : -1)}, wind x{F(Game.SakuraResin.WindFactor)}, climb mod {F(mod0)}");
        r?.FinishCastPrimary();
        yield return new WaitForSecondsRealtime(1.5f);
        d.Note($"resin dab 1: active {Game.SakuraResin.Active}, wind x{F(Game.SakuraResin.WindFactor)}, climb mod {F(me.refs.climbing.climbSpeedMod)}, still holding {me.data.currentItem?.name ?? "nothing"}");
        // dab twice: the cling must not stack with itself
        var r2 = me.data.currentItem;
        // The second dab is applied only if a resin is still in hand. The climb modifier noted
        // afterwards is compared with the first dab's value.
        if (r2 != null && Game.SakuraItems.Is(r2, "SakuraResin")) r2.FinishCastPrimary();
        yield return new WaitForSecondsRealtime(1.5f);
        d.Note($"resin dab 2: climb mod {F(me.refs.climbing.climbSpeedMod)} (no stacking), holding {me.data.currentItem?.name ?? "nothing"}");
        // After the further 21 s, the wind factor and climb modifier are noted and compared with
        // mod0, the value read before the first dab.
        yield return new WaitForSecondsRealtime(21f);
        d.Note($"resin after 21 s: active {Game.SakuraResin.Active}, wind x{F(Game.SakuraResin.WindFactor)}, climb mod {F(me.refs.climbing.climbSpeedMod)} (back to {F(mod0)})");

        // ---- tsukiyotake -----------------------------------------------------
        DevTools.Heal();
        Game.ShrineItems.Give(me, "SakuraTsukiyotake");
        yield return new WaitForSecondsRealtime(2f);
        Shot("tsukiyotake_held");
        var dn = DayNightManager.instance;
        // Night is set before the light is read. Time is restored to 11 before eating so the
        // poison readings are taken in daylight.
        dn.timeOfDay = 22.5f;            // night, so the glow shows
        yield return new WaitForSecondsRealtime(8f);   // give it time to react to the night
        var it = me.data.currentItem;
        var light = it != null ? it.GetComponentInChildren<Light>() : null;
        d.Note($"tsukiyotake at night: glow light {(light != null && light.enabled ? "on, " + F(light.intensity) : "off")}");
        Shots.Take("tsukiyotake_night", me.Center + me.data.lookDirection_Flat * 1.4f + Vector3.up * 0.4f, me.Center + Vector3.up * 0.3f, 900, 600, 45f, hide: true);
        dn.timeOfDay = 11f;
        // eat one and watch hunger and poison
        aff.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.4f, true);
        // Hunger is set to 0.4 first so any change from eating can be seen. Poison is sampled
        // before eating, 4 s after and 22 s after.
        float p0 = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
        float h0 = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
        it = me.data.currentItem;
        it?.FinishCastPrimary();
        yield return new WaitForSecondsRealtime(4f);
        float p1 = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
        yield return new WaitForSecondsRealtime(18f);
        float p2 = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
        d.Note($"tsukiyotake eaten: hunger {F(h0)} -> {F(aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger))}, poison {F(p0)} -> {F(p1)} after 4 s -> {F(p2)} after 22 s");
    }

    /// <summary>
    /// Returns "-" for no item, "none" when the item has no uses entry, and otherwise the stored
    /// number of uses.
    /// </summary>
    static string UsesData(Item it)
    {
        if (it == null) return "-";
        var data = it.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        return data.HasData ? data.Value.ToString() : "none";
    }
}

/// <summary>Shots of the first kusari chains and of every rock arch.</summary>
public static class KusariTest
{
    public static IEnumerator Run(AutoDriver d)
    {
        var s = Game.SanctuaryRuntime.Current;
        if (s == null) { d.Note("kusari: no sanctuary"); yield break; }
        var slot = Game.SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(4f);

        var L = s.Layout;
        int k = 0;
        // Each chain entry gives a top point in layout coordinates, a horizontal span and the
        // bottom height. Only the first four chains are photographed.
        foreach (var (top, span, bottom) in L.Kusari)
        {
            if (k >= 4) break;
            Vector3 pos = s.Frame.ToWorld(top);
            Vector3 out0 = s.Frame.Rotation * new Vector3(span.x, 0, span.y);
            Vector3 across = Vector3.Cross(Vector3.up, out0);
            // The depth is the vertical drop of the chain. For example, top.y 20 and bottom 8 give
            // a depth of 12, so the aim point is 6 m below the top and half the span outward.
            float depth = top.y - bottom;
            // aim at the middle of the chain
            Vector3 mid = pos + Vector3.down * depth * 0.5f + out0 * 0.5f;
            // The front camera backs off in proportion to the depth. A depth of 12 puts it 13.8 m
            // out along the span and 1 m up.
            Shots.Take($"k_{k}_front", mid + out0 * (depth * 0.9f + 3f) + Vector3.up * 1f, mid, 1600, 900, 60f, hide: true);
            Shots.Take($"k_{k}_side", mid + across * 4f + out0 * 3f, mid, 1600, 900, 60f, hide: true);
            k++;
        }
        // Every ClimbModifierSurface in the scene is counted, and the note reports that count as
        // metres of chain.
        var surfaces = UnityEngine.Object.FindObjectsByType<ClimbModifierSurface>(FindObjectsSortMode.None);
        d.Note($"kusari: {L.Kusari.Count} chains, {surfaces.Length} climbable chain metres");

        // arches: frame each one from the way in, from the side, and on screen with the player
        int a = 0;
        foreach (var p in L.Props)
        {
            if (!p.Model.StartsWith("rock_arch")) continue;
            Vector3 pos = s.Frame.ToWorld(p.Pos);
            var rot = s.Frame.Rotation * Quaternion.Euler(0, p.Yaw, 0);
            Vector3 fwd = rot * Vector3.forward, right = rot * Vector3.right;
            Shots.Take($"a_{a}_way", pos - fwd * 22f + Vector3.up * 2f, pos + Vector3.up * 6f, 1600, 900, 60f, hide: true);
            Shots.Take($"a_{a}_side", pos + right * 26f - fwd * 14f + Vector3.up * 9f, pos + Vector3.up * 5f, 1600, 900, 60f, hide: true);
            // The player shot is a coroutine that is waited on, while the other two shots are
            // taken immediately.
            yield return Shots.Screen($"a_{a}_player", pos - fwd * 12f + Vector3.up * 0.2f, pos + Vector3.up * 7f);
            a++;
        }
        d.Note($"arches: {a}");
    }
}
