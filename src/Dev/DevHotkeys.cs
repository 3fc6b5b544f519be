using System.IO;
using System.Linq;
using Photon.Pun;
using SakuraSanctuary.Game;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Dev mode's hotkeys, each only while the dev file's `Hotkeys` is on: F7 warp to temple, F8 jump to
/// slot 2 (host), F9 dump, F10 screenshot tour, F11 next route node.
/// </summary>
public sealed class DevTools : MonoBehaviour
{
    private int _node = -1;

    private void Update()
    {
        var kb = Keyboard.current;
        if (kb == null || !Plugin.DevHotkeys.Value) return;
        var s = SanctuaryRuntime.Current;
        if (kb.f7Key.wasPressedThisFrame && s?.Layout != null)
            WarpLocal(s.Frame.ToWorld(s.Layout.EndPoint) + Vector3.up * 1.5f);
        if (kb.f8Key.wasPressedThisFrame && PhotonNetwork.IsMasterClient)
            MapHandler.JumpToSegment(SanctuaryRuntime.SlotSegment);
        if (kb.f9Key.wasPressedThisFrame)
        {
            Survey.WriteAll("f9");
            if (s?.Layout != null) Survey.HeightMap("f9", s.Frame, -300, 300, -150, s.Frame.Length + 250, 4f);
        }
        if (kb.f10Key.wasPressedThisFrame && s?.Layout != null)
            foreach (var (name, eye, look) in s.Layout.Views)
                Shots.Take(name, s.Frame.ToWorld(eye), s.Frame.ToWorld(look));
        if (kb.f11Key.wasPressedThisFrame && s?.Layout != null)
        {
            var nodes = s.Layout.RouteNodes.ToList();
            if (nodes.Count == 0) return;
            _node = (_node + 1) % nodes.Count;
            WarpLocal(s.Frame.ToWorld(nodes[_node]) + Vector3.up * 1.5f);
            Plugin.Log.LogInfo($"F11: route node {_node + 1}/{nodes.Count} at {nodes[_node]}");
        }
    }

    /// <summary>Moves the local character to a world point through the game's own warp.</summary>
    public static void WarpLocal(Vector3 pos)
    {
        var me = Character.localCharacter;
        if (me == null) return;
        me.photonView.RPC(nameof(Character.WarpPlayerRPC), RpcTarget.All, pos, false);
    }

    /// <summary>Clears the local character's statuses and fills its stamina.</summary>
    public static void Heal()
    {
        var me = Character.localCharacter;
        if (me == null) return;
        me.refs.afflictions.ClearAllStatus(true, true);
        me.data.currentStamina = me.GetMaxStamina();
    }
}
