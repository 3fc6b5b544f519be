using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Version agreement for multiplayer. Every player publishes his mod version in his player
    /// properties. A guest whose host has no sign of the mod, and anyone who sees players with another
    /// version or none at all, gets a warning banner: those players will see a different map.
    /// Besides that, any short notice for everyone can be shown in the same box.
    /// </summary>
    public sealed class Handshake : MonoBehaviour
    {
        /// <summary>
        /// Any difference in this string, including the part after the slash, counts as another
        /// version, so change it whenever the generated map changes.
        /// </summary>
        public static string LocalTag => "0.6.1/9";
        public const string PlayerKey = "Sakura.v";

        private static string _notice;
        private static float _noticeUntil;
        private string _warning;
        private float _warningUntil;
        private float _nextCheck;
        private bool _onIsland;
        private GUIStyle _style;

        /// <summary>A line for everyone; stays up for a while, one at a time (the newest replaces).</summary>
        public static void Notice(string text, float seconds) { _notice = text; _noticeUntil = Time.unscaledTime + seconds; }

        private void Update()
        {
            if (!SessionRules.Online) { _warning = null; return; }          // offline: nothing to agree on
            // The checks and the property writes run at most every three seconds, not every frame.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 3f;
            var me = PhotonNetwork.LocalPlayer;
            // The property is only sent when it differs, so the network is not written to again on
            // every check.
            if ((me.CustomProperties[PlayerKey] as string) != LocalTag)
                me.SetCustomProperties(new Hashtable { [PlayerKey] = LocalTag });

            var scene = SceneManager.GetActiveScene().name;
            _onIsland = SanctuaryRuntime.IsIsland(scene);
            // Room rules are only published away from the island; this code does not change them
            // during a run.
            if (!_onIsland) SessionRules.PublishIfHost();

            var rules = SessionRules.FromRoom();
            var problems = new List<string>();
            // No published rules from the master client is taken to mean the host lacks the mod.
            if (rules == null && !PhotonNetwork.IsMasterClient)
            {
                // Guest, and the host has no signal: whatever he does, this client does not know it.
                if (!_onIsland) problems.Add("Sakura Sanctuary: the host doesn't have this mod, so you will all play the vanilla island.");
            }
            else if (rules == null || rules.Enabled)
            {
                // Everyone whose tag differs from ours will build a different island.
                var missing = new List<string>();
                foreach (var p in PhotonNetwork.PlayerListOthers)
                {
                    var tag = p.CustomProperties[PlayerKey];
                    if ((tag as string) != LocalTag)
                        missing.Add(p.NickName + (tag == null ? " (no Sakura Sanctuary)" : $" (other version {tag})"));
                }
                if (missing.Count > 0)
                    problems.Add("Sakura Sanctuary: these players will see a different map: " + string.Join(", ", missing) + ". Everyone needs the same version of the mod.");
            }

            var text = problems.Count > 0 ? string.Join("\n", problems) : null;
            // The log entry and the 30-second timer restart only when the text changes; a warning
            // that stays the same is not logged again.
            if (text != null && text != _warning)
            {
                Plugin.Log.LogWarning(text);
                _warningUntil = Time.unscaledTime + 30f;    // on the island the banner does not stay forever
            }
            _warning = text;
        }

        /// <summary>The warning (hidden on the island after a while) and the notice, in a box at the
        /// top of the screen.</summary>
        private void OnGUI()
        {
            var text = new System.Text.StringBuilder();
            // Off the island the warning stays up for as long as it applies; on the island it
            // hides 30 s after it last changed.
            if (_warning != null && !(_onIsland && Time.unscaledTime >= _warningUntil)) text.Append(_warning);
            if (_notice != null && Time.unscaledTime < _noticeUntil) text.Append(text.Length > 0 ? "\n" : "").Append(_notice);
            if (text.Length == 0) return;
            // The style is built lazily because GUI.skin can only be reached inside OnGUI.
            if (_style == null) _style = new GUIStyle(GUI.skin.box) { fontSize = 18, wordWrap = true, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.78f, 0.86f) } };
            var content = new GUIContent(text.ToString());
            // Explicit wrap width, so a long list wraps onto several lines.
            float width = Screen.width * 0.6f;
            // The height is at least 48 px, with 12 px of padding around the wrapped text.
            float height = Mathf.Max(48f, _style.CalcHeight(content, width) + 12f);
            GUI.Box(new Rect(Screen.width * 0.2f, 20, width, height), content, _style);
        }
    }
}
