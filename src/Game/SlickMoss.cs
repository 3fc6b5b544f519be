using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using SakuraSanctuary.Gen;

namespace SakuraSanctuary.Game;

/// <summary>
/// A patch of slick moss. A grounded player who runs across it without crouching slips
/// and falls, unless <see cref="WarajiGrip"/> saves them.
/// </summary>
/// <remarks>
/// The fall pushes the body along the patch's forward direction and kicks the feet up
/// along the player's look direction.
/// </remarks>
public sealed class SlickMoss : MonoBehaviour
{
    public static readonly List<SlickMoss> All = new List<SlickMoss>();
    /// <summary>
    /// The slip sound is borrowed from whichever item carries a BananaPeel, looked up once. With no
    /// such item it caches an empty array and stays silent.
    /// </summary>
    public static void PlaySlip(Vector3 at) { if(_slipSfx==null){ItemDatabase db=Zorro.Core.SingletonAsset<ItemDatabase>.Instance;Item src=db!=null?System.Linq.Enumerable.FirstOrDefault(db.itemLookup.Values,i=>i!=null&&i.GetComponent<BananaPeel>()!=null):null;_slipSfx=src!=null?src.GetComponent<BananaPeel>().slipSFX:new SFX_Instance[0];} foreach(SFX_Instance s in _slipSfx)if(s!=null)s.Play(at); }
    /// <summary>
    /// This is static, so one slip locks out every moss patch for 3 s, not just this one.
    /// </summary>
    private static float _lastSlip;
    private static SFX_Instance[] _slipSfx;
    private float _next;

    public float Radius = 1.5f;

    private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
    private void OnDisable() { All.Remove(this); }

    /// <summary>A thin wet film drawn over the patch.</summary>
    /// <remarks>
    /// A flat, slightly ragged disc with the shared water material, a few centimetres
    /// above the ground and casting no shadow.
    /// </remarks>
    private void Start()
    {
        Material waterMat = MaterialLibrary.Current?.Get("water_pool");
        if (waterMat == null) return;

        // Radius is in world units while the film is built in local space, so undo
        // the x scale.
        float sx = Mathf.Max(0.01f, transform.lossyScale.x);
        // The film's x is divided by the lossy x scale, and its z is also multiplied by 0.8, so
        // the film is drawn oval inside the circular detection radius.
        float r = Radius / sx * 0.55f;   // patch a touch inside the detection ring
        const int Seg = 40;
        Vector3[] vs = new Vector3[Seg + 1];
        Vector2[] uvs = new Vector2[Seg + 1];
        vs[0] = new Vector3(0f, 0.065f, 0f); uvs[0] = new Vector2(.5f, .5f);
        for (int i = 0; i < Seg; i++)
        {
            float a = i / (float)Seg * Mathf.PI * 2f;
            // Noise is sampled on a circle, so the rim comes back to its start value at a = 2π and
            // the ragged edge has no seam.
            float rr = r * (0.82f + 0.18f * Mathf.PerlinNoise(Mathf.Cos(a) * 1.7f + 3f, Mathf.Sin(a) * 1.7f + 7f));
            vs[i + 1] = new Vector3(Mathf.Sin(a) * rr, 0.065f, Mathf.Cos(a) * rr * 0.8f);
            uvs[i + 1] = new Vector2(.5f + Mathf.Sin(a) * .5f, .5f + Mathf.Cos(a) * .5f);
        }
        int[] tris = new int[Seg * 3];
        // The last triangle wraps (i+1)%Seg+1 back to vertex 1, which closes the fan.
        for (int i = 0; i < Seg; i++) { tris[i * 3] = 0; tris[i * 3 + 1] = i + 1; tris[i * 3 + 2] = (i + 1) % Seg + 1; }
        Mesh m = new Mesh { name = "slick_film", vertices = vs, uv = uvs, triangles = tris };
        m.RecalculateNormals(); m.RecalculateBounds();

        GameObject film = new GameObject("wet_film") { layer = gameObject.layer };
        film.transform.SetParent(transform, false);
        film.AddComponent<MeshFilter>().sharedMesh = m;
        Renderer filmRenderer = film.AddComponent<MeshRenderer>();
        filmRenderer.sharedMaterial = waterMat;          // shared: must never be destroyed
        filmRenderer.shadowCastingMode = ShadowCastingMode.Off;
    }

    private void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 0.05f;

        Character c = Character.localCharacter;
        if (c == null || c.data.dead || !c.data.isGrounded) return;
        // Checked before the position test, so the 3 s lockout after any slip costs no distance
        // work.
        if (Time.time - _lastSlip < 3f) return;

        // Within 1.6 m vertically and within Radius horizontally.
        Vector3 offset = c.Center - transform.position;
        if (Mathf.Abs(offset.y) > 2f * 0.8f || new Vector2(offset.x, offset.z).magnitude > Radius) return;

        Vector3 v = c.data.avarageVelocity;
        float speed = new Vector2(v.x, v.z).magnitude;
        if (c.data.isCrouching || speed < 1.6f) return;

        // Set before the waraji check, so a saved player is also immune for 3 s and is not tested
        // again every 0.05 s.
        _lastSlip = Time.time;
        if (WarajiGrip.TrySave(c)) return;
        Vector3 dir = transform.forward; dir.y = 0f; dir.Normalize();
        Vector3 flatLook = c.data.lookDirection_Flat;

        c.RPCA_Fall(2.5f, 0f);
        // Kick the feet up and throw the body along the patch.
        c.GetBodypartRig(BodypartType.Foot_L).AddForce((flatLook + Vector3.up) * 200f, ForceMode.Impulse);
        c.GetBodypartRig(BodypartType.Foot_R).AddForce((flatLook + Vector3.up) * 200f, ForceMode.Impulse);
        c.GetBodypartRig(BodypartType.Hip).AddForce(Vector3.up * 900f + dir * 1800f, ForceMode.Impulse);
        c.GetBodypartRig(BodypartType.Torso).AddForce(dir * 1200f, ForceMode.Impulse);
        c.GetBodypartRig(BodypartType.Arm_R).AddForce(flatLook * -300f, ForceMode.Impulse);
        Interactives.Ring(c.Center, 2);
        Plugin.Log.LogInfo($"slick moss: {c.characterName} slipped at {transform.position}");
    }
}
