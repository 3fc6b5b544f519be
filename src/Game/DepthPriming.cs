/*
 * Switches the default URP renderer's depth priming to Forced while the depth-priming option is on
 * and the player is in the sanctuary slot, and puts back the setting it first read otherwise.
 * Update acts at most twice a second, on the unscaled clock so pausing does not stop it. The first
 * run locates the renderer data once and records its mode. Later runs change the mode only when
 * the wanted state differs from _applied. Disabling or destroying the component restores the
 * recorded mode.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Forces URP's depth priming while in the sanctuary: a depth prepass lets
    /// the big solid surfaces hide what lies behind them before the expensive
    /// shading runs. The game's own setting comes back on leaving.
    /// </summary>
    public sealed class DepthPriming : MonoBehaviour
    {
        private UniversalRendererData _data;
        private DepthPrimingMode _vanilla;
        private bool _found, _applied;
        private float _nextCheck;

        private static UniversalRendererData FindData()
        {
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null) return null;
            // The renderer list and default index are private fields read by reflection; if the
            // list field is missing or holds no array, the result is null.
            var list = typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(asset) as ScriptableRendererData[];
            int idx = 0;
            var indexField = typeof(UniversalRenderPipelineAsset).GetField("m_DefaultRendererIndex",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // A missing index field leaves index 0, the first renderer.
            if (indexField != null && indexField.GetValue(asset) is int i) idx = i;
            if (list == null || idx < 0 || idx >= list.Length) return null;
            return list[idx] as UniversalRendererData;
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 0.5f;

            if (!_found)
            {
                // Marked before the lookup, so a failed lookup is not retried; _data stays null
                // and the check below returns every time.
                _found = true;
                _data = FindData();
                if (_data == null)
                {
                    Plugin.Log.LogInfo("depth priming: no URP renderer data found, left as it is");
                    return;
                }
                _vanilla = _data.depthPrimingMode;
                Plugin.Log.LogInfo($"depth priming: game setting {_vanilla}, rendering {_data.renderingMode}");
            }
            if (_data == null) return;

            bool want = Plugin.DepthPriming.Value && SanctuaryRuntime.InSlot;
            if (want && !_applied)
            {
                _data.depthPrimingMode = DepthPrimingMode.Forced;
                _applied = true;
            }
            else if (!want && _applied)
            {
                Restore();
            }
        }

        private void Restore()
        {
            // Requires _applied so _vanilla is written back only after Forced was set, never
            // before it was recorded.
            if (_data != null && _applied) _data.depthPrimingMode = _vanilla;
            _applied = false;
        }

        private void OnDisable() => Restore();
        private void OnDestroy() => Restore();
    }
}
