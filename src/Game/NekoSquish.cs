/*
 * Start caches the BugleSFX and the model's authored scale, then builds a one-shot petal particle
 * system under the model; Update reads the hold flag each frame, bursts petals on the frame
 * holding begins, and drives a spring whose value reshapes the model's scale. If Model is missing,
 * neither petals nor squash happen; if only the petal texture or material is missing, the squash
 * still runs without bursts.
 */
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Game;

/// A squishy plush: held, it squashes and settles with an under-damped
/// bounce, and puffs a small burst of sakura petals when first held. A
/// transform pass over the plush model, driven by BugleSFX.hold.
public sealed class NekoSquish : MonoBehaviour
{
  public Transform Model;    // the plush model
  private BugleSFX _sfx;
  private Vector3 _base;     // the authored local scale
  private float _s;          // squash amount 0..1
  private float _v;          // spring velocity
  private bool _wasHeld;
  private ParticleSystem _puff;  // a small sakura-petal burst per hold

  private void Start()
  {
    _sfx = GetComponent<BugleSFX>();
    // Captured once before any squash, so Update always scales from the authored size and the
    // per-frame changes never compound.
    if (Model != null) _base = Model.localScale;
    Texture2D petalTex = Embedded.Texture("petal", false, TextureWrapMode.Clamp);
    Material petalMat = petalTex != null
        ? WaterBuilder.SpriteMaterial("Sakura_plush_petals", petalTex) : null;
    // Leaving here keeps _puff null, which Update checks before emitting.
    if (petalMat == null || Model == null) return;
    var go = new GameObject("plush_petals") { layer = gameObject.layer };
    go.transform.SetParent(Model, false);
    go.transform.localPosition = new Vector3(0f, 0.18f, 0f);
    _puff = go.AddComponent<ParticleSystem>();
    // Stops and clears at once so nothing plays before the module settings below are applied.
    _puff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    var main = _puff.main;
    main.loop = false;
    main.playOnAwake = false;
    main.maxParticles = 40;
    main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.8f);
    main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
    main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.065f);
    main.startRotation3D = true;
    // a full turn on every axis
    main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
    main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
    main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
    main.startColor = new ParticleSystem.MinMaxGradient(
        new Color(1f, 0.9f, 0.94f, 1f), new Color(1f, 0.7f, 0.82f, 1f));
    main.gravityModifier = 0.25f;
    main.simulationSpace = ParticleSystemSimulationSpace.World;
    var em = _puff.emission;
    // A zero rate means petals come only from the Emit call in Update.
    em.rateOverTime = 0f;
    var sh = _puff.shape;
    sh.shapeType = ParticleSystemShapeType.Hemisphere;
    sh.radius = 0.08f;
    sh.rotation = new Vector3(-90f, 0f, 0f);   // puffs upward
    var limit = _puff.limitVelocityOverLifetime;
    limit.enabled = true;
    limit.drag = 2.5f;
    var spin = _puff.rotationOverLifetime;
    spin.enabled = true;
    spin.separateAxes = true;
    spin.x = new ParticleSystem.MinMaxCurve(-4f, 4f);
    spin.y = new ParticleSystem.MinMaxCurve(-3f, 3f);
    spin.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
    var col = _puff.colorOverLifetime;
    col.enabled = true;
    var fade = new Gradient();
    // Alpha stays full until 70% of a petal's life, then fades to zero by its end.
    fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
                         new GradientColorKey(Color.white, 1f) },
                 new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f),
                         new GradientAlphaKey(0f, 1f) });
    col.color = fade;
    var rend = go.GetComponent<ParticleSystemRenderer>();
    rend.enabled = true;
    rend.sharedMaterial = petalMat;
    rend.renderMode = ParticleSystemRenderMode.Mesh;
    rend.mesh = PetalFall.PetalMesh();   // the shared petal mesh
    rend.alignment = ParticleSystemRenderSpace.Local;
    rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
  }

  private void Update()
  {
    if (Model == null || _sfx == null) return;
    // Fires only on the frame hold turns from false to true; the integer Random.Range excludes its
    // maximum, so each burst is 8 to 12 petals.
    if (_sfx.hold && !_wasHeld && _puff != null)
      _puff.Emit(Random.Range(8, 13));
    _wasHeld = _sfx.hold;
    float target = _sfx.hold ? 1f : 0f;
    // Stiffness 140 with damping 14 sits below critical damping (2·√140 ≈ 23.7), so the squash
    // overshoots and rings; for example, held from rest at a 0.02 s frame, _v becomes 2.8 and _s
    // 0.056.
    _v += ((target - _s) * 140f - _v * 14f) * Time.deltaTime;   // under-damped spring
    _s += _v * Time.deltaTime;
    // Bounds the overshoot: at q = 1 the model is 14% wider and 20% shorter, and at q = −0.3 it is
    // 6% taller and about 4% narrower.
    float q = Mathf.Clamp(_s, -0.3f, 1.3f);
    Model.localScale = new Vector3(_base.x * (1f + 0.14f * q),
                                   _base.y * (1f - 0.2f * q),
                                   _base.z * (1f + 0.14f * q));
  }
}
