// Stands in for the host game (PEAK's Assembly-CSharp): the scout (Character) and its parts - data,
// afflictions, stamina, movement, climbing, vine climbing, items and slots, ragdoll, input - and the
// game's Player with its item slots. There is no physics simulation in the engine stand-in, so the
// character moves itself: it walks at walking pace, falls under gravity, stands on the ground
// that physics raycasts find under it, and touches the colliders that physics overlaps find at its body.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

public enum BodypartType { Hip, Torso, Head, Arm_R, Hand_L, Hand_R, Foot_L, Foot_R }

/// <summary>One part of the scout's body, with its rigidbody.</summary>
public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig;

    private void Awake() { if (Rig == null) Rig = GetComponent<Rigidbody>(); }
}

[Serializable]
public class CharacterData
{
    public bool dead, passedOut, fullyPassedOut;
    public bool isGrounded, isClimbing, isVineClimbing, isCrouching, isSprinting;
    public float sinceGrounded, fallSeconds, slippy, myersDistance;
    public float currentStamina = 1f, extraStamina;
    public float targetHipHeight = 1f;
    public Vector3 avarageVelocity, groundPos;
    public Vector2 lookValues;
    public Vector3 lookDirection = Vector3.forward, lookDirection_Flat = Vector3.forward;
    public Item currentItem;
    public Component currentClimbHandle;
    public JungleVine heldVine;
    public float vinePercent;
}

[Serializable]
public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
    public CharacterClimbing climbing;
    public CharacterVineClimbing vineClimbing;
    public CharacterItems items;
    public CharacterRagdoll ragdoll;
    public CharacterAnimations animations;
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();
    /// <summary>The character the camera follows: the local one (the stand-in has no spectating).</summary>
    public static Character observedCharacter => localCharacter;

    public const float WalkSpeed = 2.5f, SprintSpeed = 4.5f, JumpSpeed = 5.5f, StepHeight = 0.5f;

    public string characterName = "Scout";
    public bool isBot;
    public bool statusesLocked;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input;
    public Player player;

    private Vector3? _walkTarget;
    private float _unlockAt;
    private Vector3 _lastPos;
    private readonly Collider[] _touching = new Collider[16];

    public bool IsLocal => photonView == null || photonView.IsMine;
    public bool IsRegisteredToPlayer => player != null && photonView != null && photonView.Owner != null;

    public Vector3 Center => TorsoPos();
    public Vector3 Head => GetBodypart(BodypartType.Head).transform.position;
    public Vector3 TorsoPos() => GetBodypart(BodypartType.Torso).transform.position;

    public Bodypart GetBodypart(BodypartType type) => refs.ragdoll.partList.FirstOrDefault(p => p != null && p.partType == type);
    public Rigidbody GetBodypartRig(BodypartType type) => GetBodypart(type)?.Rig;

    private void Awake()
    {
        refs.afflictions = GetComponent<CharacterAfflictions>();
        refs.movement = GetComponent<CharacterMovement>();
        refs.climbing = GetComponent<CharacterClimbing>();
        refs.vineClimbing = GetComponent<CharacterVineClimbing>();
        refs.items = GetComponent<CharacterItems>();
        refs.ragdoll = GetComponent<CharacterRagdoll>();
        refs.animations = GetComponent<CharacterAnimations>();
        input = GetComponent<CharacterInput>();
        player = GetComponent<Player>();
        AllCharacters.RemoveAll(c => c == null);
        AllCharacters.Add(this);
        if (IsLocal && !isBot) localCharacter = this;
        _lastPos = transform.position;
        data.groundPos = transform.position;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    // ---- the example's entry points ----

    /// <summary>Walks towards the point at walking pace, on the ground, until it is reached or Stop is called.</summary>
    public void WalkTo(Vector3 target) { _walkTarget = target; }

    public void Stop() { _walkTarget = null; }

    /// <summary>Interacts with the nearest interactible within reach whose object name contains the text:
    /// its Interact, and for one that is held, its Interact_CastFinished after its interact time.</summary>
    public bool InteractNearest(string nameContains)
    {
        IInteractible best = null;
        float bestDist = 4f;
        foreach (var mb in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(mb is IInteractible it) || !mb.isActiveAndEnabled) continue;
            if (nameContains != null && mb.gameObject.name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) < 0) continue;
            float d = Vector3.Distance(it.Center(), Center);
            if (d < bestDist && it.IsInteractible(this)) { best = it; bestDist = d; }
        }
        if (best == null) return false;
        best.Interact(this);
        if (best is IInteractibleConstant held) StartCoroutine(CastInteract(held));
        return true;
    }

    private IEnumerator CastInteract(IInteractibleConstant target)
    {
        yield return new WaitForSeconds(target.GetInteractTime(this));
        if (target.IsConstantlyInteractable(this)) target.Interact_CastFinished(this);
    }

    /// <summary>Uses the item in hand: its pressed actions, then the finished cast.</summary>
    public bool UseHeldItem()
    {
        var item = data.currentItem;
        if (item == null) return false;
        item.RunActions(a => a.OnPressed);
        item.FinishCastPrimary();
        return true;
    }

    // ---- stamina ----

    public float GetMaxStamina() => Mathf.Max(0f, 1f - refs.afflictions.statusSum);

    public float GetTotalStamina() => data.currentStamina + data.extraStamina;

    public bool UseStamina(float amount, bool useBonusStamina = true, bool fromClimbing = false)
    {
        if (amount <= 0f) return true;
        if (useBonusStamina && data.extraStamina > 0f)
        {
            float fromExtra = Mathf.Min(data.extraStamina, amount);
            data.extraStamina -= fromExtra;
            amount -= fromExtra;
        }
        data.currentStamina = Mathf.Max(0f, data.currentStamina - amount);
        refs.movement.sinceUsedStamina = 0f;
        return data.currentStamina > 0f;
    }

    public void AddStamina(float amount) { data.currentStamina = Mathf.Clamp(data.currentStamina + amount, 0f, GetMaxStamina()); }

    public void AddExtraStamina(float amount) { data.extraStamina = Mathf.Clamp01(data.extraStamina + amount); }

    // ---- forces, falls and warps ----

    /// <summary>Accelerates every body part by the force, times a multiplier drawn between the two.</summary>
    public void AddForce(Vector3 force, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        float m = UnityEngine.Random.Range(minRandomMultiplier, maxRandomMultiplier);
        foreach (var p in refs.ragdoll.partList) p.Rig.linearVelocity += force * m * Time.fixedDeltaTime;
    }

    /// <summary>Accelerates the body parts within the radius of the point by the force.</summary>
    public void AddForceAtPosition(Vector3 force, Vector3 position, float radius)
    {
        foreach (var p in refs.ragdoll.partList)
            if (Vector3.Distance(p.transform.position, position) <= radius)
                p.Rig.linearVelocity += force * Time.fixedDeltaTime;
    }

    /// <summary>Knocked down for the given seconds.</summary>
    public void Fall(float seconds, float screenShake = 0f)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        if (screenShake > 0f && GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(screenShake, 0.3f, 15f);
    }

    [PunRPC]
    public void RPCA_Fall(float seconds, float screenShake) => Fall(seconds, screenShake);

    public void PassOutInstantly()
    {
        data.passedOut = true;
        data.fullyPassedOut = true;
    }

    /// <summary>Moves the scout to the position; statuses are locked for the moment of the warp.</summary>
    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        statusesLocked = true;
        _unlockAt = Time.time + 0.5f;
        _walkTarget = null;
        if (data.isVineClimbing) refs.vineClimbing.Stop();
        transform.position = position;
        foreach (var p in refs.ragdoll.partList) p.Rig.linearVelocity = Vector3.zero;
        _lastPos = position;
        data.sinceGrounded = 0f;
        refs.movement.ResetFall();
    }

    // ---- the frame ----

    private void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        if (statusesLocked && Time.time >= _unlockAt) statusesLocked = false;
        if (IsLocal) input.Sample(!data.dead);

        var aff = refs.afflictions;
        if (aff.statusSum >= 1f) data.passedOut = true;
        else if (data.passedOut) data.passedOut = data.fullyPassedOut = false;
        if (data.fallSeconds > 0f) data.fallSeconds = Mathf.Max(0f, data.fallSeconds - dt);

        data.lookDirection = LookDirection(data.lookValues);
        var flat = new Vector3(data.lookDirection.x, 0f, data.lookDirection.z);
        data.lookDirection_Flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
        data.isCrouching = input.crouchIsPressed;

        if (!data.isVineClimbing) Move(dt);
        refs.movement.Tick(this, dt);

        var v = (transform.position - _lastPos) / dt;
        data.avarageVelocity = Vector3.Lerp(data.avarageVelocity, v, Mathf.Clamp01(dt * 10f));
        _lastPos = transform.position;
    }

    private void Move(float dt)
    {
        bool able = !data.dead && !data.passedOut && data.fallSeconds <= 0f;
        Vector3 walk = Vector3.zero;
        if (able)
        {
            var m = input.movementInput;
            if (m.sqrMagnitude > 0.01f)
            {
                var right = Vector3.Cross(Vector3.up, data.lookDirection_Flat);
                walk = (data.lookDirection_Flat * m.y + right * m.x);
                if (walk.sqrMagnitude > 1f) walk.Normalize();
            }
            else if (_walkTarget.HasValue)
            {
                var to = _walkTarget.Value - transform.position;
                to.y = 0f;
                if (to.magnitude < 0.3f) _walkTarget = null;
                else
                {
                    walk = to.normalized;
                    data.lookValues = new Vector2(HelperFunctions.DirectionToLook(walk).x, data.lookValues.y);
                }
            }
            data.isSprinting = input.sprintIsPressed && walk.sqrMagnitude > 0f && GetTotalStamina() > 0f;
            float speed = (data.isSprinting ? SprintSpeed : WalkSpeed) * refs.movement.movementModifier * (data.isCrouching ? 0.5f : 1f);
            if (data.isSprinting) UseStamina(0.1f * dt);
            walk *= speed;
            if (input.jumpWasPressed && data.isGrounded && GetTotalStamina() > 0.05f)
            {
                foreach (var p in refs.ragdoll.partList) p.Rig.linearVelocity += Vector3.up * JumpSpeed;
                UseStamina(0.1f);
                data.isGrounded = false;
            }
        }

        // One body: the parts share the mean of their velocities, which the game's pushes change.
        var parts = refs.ragdoll.partList;
        var vel = Vector3.zero;
        foreach (var p in parts) vel += p.Rig.linearVelocity;
        vel /= Mathf.Max(1, parts.Count);
        if (!data.isGrounded) vel += Physics.gravity * dt;
        vel *= 1f - Mathf.Clamp01(refs.movement.drag * (data.isGrounded ? 8f : 0.1f) * dt);

        int mask = ~LayerMask.GetMask("Character", "Item");
        // A wall or a slope too steep to walk stops the walk: something a step's height above the feet, just ahead.
        if (walk.sqrMagnitude > 0f && Physics.Raycast(transform.position + Vector3.up * StepHeight, walk.normalized,
                walk.magnitude * dt + 0.3f, mask, QueryTriggerInteraction.Ignore))
            walk = Vector3.zero;
        var pos = transform.position + (walk + vel) * dt;
        // The ground is looked for from a little above where the feet were, down past where they
        // are now (at least a step's height), so a fast fall does not pass through it.
        var from = new Vector3(pos.x, transform.position.y + 0.6f, pos.z);
        float reach = 0.6f + Mathf.Max(0.6f, transform.position.y - pos.y + 0.05f);
        if (vel.y <= 0.01f && Physics.Raycast(from, Vector3.down, out var hit, reach, mask, QueryTriggerInteraction.Ignore))
        {
            pos.y = hit.point.y;
            if (vel.y < 0f) vel.y = 0f;
            data.isGrounded = true;
            data.groundPos = hit.point;
        }
        else data.isGrounded = false;
        data.sinceGrounded = data.isGrounded ? 0f : data.sinceGrounded + dt;
        foreach (var p in parts) p.Rig.linearVelocity = vel;
        transform.position = pos;

        // The body touches what it walked or fell onto, or what swept into it: a collider with a
        // CollisionModifier gets its Collide (which keeps its own cooldown), with the nearest body part.
        int n = Physics.OverlapCapsuleNonAlloc(pos + Vector3.up * 0.3f, pos + Vector3.up * 1.5f, 0.35f, _touching, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var col = _touching[i];
            var cm = col.GetComponent<CollisionModifier>();
            if (cm != null) cm.Collide(this, col, parts.OrderBy(p => (col.ClosestPoint(p.transform.position) - p.transform.position).sqrMagnitude).First());
        }
    }

    private static Vector3 LookDirection(Vector2 look)
    {
        float yaw = look.x * Mathf.Deg2Rad, pitch = Mathf.Clamp(look.y, -89.9f, 89.9f) * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web }

    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public float statusSum => currentStatuses.Sum();

    private Character Owner => GetComponent<Character>();

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];

    public bool AddStatus(STATUSTYPE type, float amount, bool fromRPC = false, bool playEffects = true,
        bool notify = true, bool fromOther = false, bool ignoreLock = false)
    {
        if (amount <= 0f || (Owner.statusesLocked && !ignoreLock)) return false;
        currentStatuses[(int)type] = Mathf.Clamp01(currentStatuses[(int)type] + amount);
        return true;
    }

    public void SubtractStatus(STATUSTYPE type, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        currentStatuses[(int)type] = Mathf.Clamp01(currentStatuses[(int)type] - amount);
    }

    public void SetStatus(STATUSTYPE type, float amount, bool pushStatus = true)
    {
        currentStatuses[(int)type] = Mathf.Clamp01(amount);
    }

    public void ClearAllStatus(bool excludeCurse = true, bool fromRPC = false)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
            if (!(excludeCurse && i == (int)STATUSTYPE.Curse)) currentStatuses[i] = 0f;
    }
}

/// <summary>Walking pace, drag, stamina regain and the cap on the next fall's damage.</summary>
public class CharacterMovement : MonoBehaviour
{
    public float movementModifier = 1f;
    public float drag = 0.85f;
    public float staminaRegenPerSecond = 0.2f;
    public float staminaRegenDelay = 1f;
    public float sinceUsedStamina;
    public float fallDamageCap = -1f, fallDamageCapUntil;
    public float fallDamagePerMeter = 0.04f, safeFallHeight = 6f;
    private float _fallTop = float.NaN;

    /// <summary>Caps the damage of falls landing within the given seconds at the given amount.</summary>
    public void CapFallDamage(float maxDamage, float seconds)
    {
        fallDamageCap = maxDamage;
        fallDamageCapUntil = Time.time + seconds;
    }

    internal void ResetFall() { _fallTop = float.NaN; }

    internal void Tick(Character c, float dt)
    {
        var data = c.data;
        sinceUsedStamina += dt;
        if (data.isGrounded && !data.isSprinting && !data.isClimbing && sinceUsedStamina >= staminaRegenDelay)
            c.AddStamina(staminaRegenPerSecond * dt);
        data.currentStamina = Mathf.Min(data.currentStamina, c.GetMaxStamina());

        // Fall damage: the height from the top of the fall to the landing, above the safe height.
        if (!data.isGrounded && !data.isClimbing && !data.isVineClimbing)
        {
            float y = c.transform.position.y;
            if (float.IsNaN(_fallTop) || y > _fallTop) _fallTop = y;
        }
        else if (!float.IsNaN(_fallTop))
        {
            float damage = (_fallTop - c.transform.position.y - safeFallHeight) * fallDamagePerMeter;
            if (Time.time <= fallDamageCapUntil && fallDamageCap >= 0f) damage = Mathf.Min(damage, fallDamageCap);
            if (damage > 0f) c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, damage);
            _fallTop = float.NaN;
        }
    }
}

/// <summary>Wall climbing: started against a wall that a ray finds ahead, it holds the scout on it.</summary>
public class CharacterClimbing : MonoBehaviour
{
    public float climbSpeedMod = 1f;

    public bool TryToStartWallClimb(bool forceAttempt, Vector3 overide, bool botGrab = false, float raycastDistanceMultiplier = 1f)
    {
        var c = GetComponent<Character>();
        var dir = overide.sqrMagnitude > 0.01f ? overide.normalized : c.data.lookDirection_Flat;
        if (c.GetTotalStamina() <= 0f && !forceAttempt) return false;
        if (!Physics.Raycast(c.Center, dir, out var hit, 1.5f * raycastDistanceMultiplier, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            return false;
        c.data.isClimbing = true;
        c.data.isGrounded = false;
        return true;
    }

    public void StopClimbing() { GetComponent<Character>().data.isClimbing = false; }
}

/// <summary>Holding on to a vine: the scout hangs at a share of its length and climbs it with the movement input.</summary>
public class CharacterVineClimbing : MonoBehaviour
{
    public float climbForce = 20f;
    public float climbSpeed = 1.5f;

    public void Grab(JungleVine vine, float percent)
    {
        var c = GetComponent<Character>();
        c.data.isVineClimbing = true;
        c.data.heldVine = vine;
        c.data.vinePercent = Mathf.Clamp01(percent);
    }

    public void Stop()
    {
        var c = GetComponent<Character>();
        c.data.isVineClimbing = false;
        c.data.heldVine = null;
    }

    private void Update()
    {
        var c = GetComponent<Character>();
        if (!c.data.isVineClimbing) return;
        var vine = c.data.heldVine;
        if (vine == null) { Stop(); return; }
        float move = c.input.movementInput.y * climbSpeed * c.refs.climbing.climbSpeedMod * Time.deltaTime;
        if (move > 0f) c.UseStamina(0.05f * Time.deltaTime);
        c.data.vinePercent = Mathf.Clamp01(c.data.vinePercent + move / Mathf.Max(0.1f, vine.Length));
        c.transform.position = vine.GetPosition(c.data.vinePercent) - Vector3.up * 1.5f;
        if (c.GetTotalStamina() <= 0f) Stop();
    }
}

/// <summary>The body parts and their colliders.</summary>
public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();

    public void HaltBodyVelocity(bool includeRotation = true)
    {
        foreach (var p in partList)
        {
            p.Rig.linearVelocity = Vector3.zero;
            if (includeRotation) p.Rig.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>The character a collider belongs to, when it is part of one.</summary>
    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider != null ? collider.GetComponentInParent<Character>() : null;
        return character != null;
    }
}

/// <summary>The scout's animation state: the storm sounds around it.</summary>
public class CharacterAnimations : MonoBehaviour
{
    public StormAudio stormAudio;
}

/// <summary>Plays the rain loops of the storm visual the scout is in.</summary>
public class StormAudio : MonoBehaviour
{
    public AudioSource loopRainHeavy, loopRainSoft;
    public StormVisual rainVisual;

    private void Update()
    {
        float target = rainVisual != null && rainVisual.isActiveAndEnabled ? 1f : 0f;
        if (loopRainHeavy != null) loopRainHeavy.volume = Mathf.MoveTowards(loopRainHeavy.volume, target, Time.deltaTime);
        if (loopRainSoft != null) loopRainSoft.volume = Mathf.MoveTowards(loopRainSoft.volume, target * 0.5f, Time.deltaTime);
    }
}

/// <summary>The player's input, sampled from the keyboard once a frame.</summary>
public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public bool sprintIsPressed, sprintWasPressed, jumpIsPressed, jumpWasPressed, crouchIsPressed, interactIsPressed;
    public bool usePrimaryIsPressed, usePrimaryWasPressed, usePrimaryWasReleased;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive)
    {
        var k = Keyboard.current;
        movementInput = Vector2.zero;
        if (playerMovementActive)
        {
            if (k[Key.W].isPressed) movementInput.y += 1f;
            if (k[Key.S].isPressed) movementInput.y -= 1f;
            if (k[Key.D].isPressed) movementInput.x += 1f;
            if (k[Key.A].isPressed) movementInput.x -= 1f;
        }
        sprintIsPressed = k[Key.LeftShift].isPressed;
        sprintWasPressed = k[Key.LeftShift].wasPressedThisFrame;
        jumpIsPressed = k[Key.Space].isPressed;
        jumpWasPressed = k[Key.Space].wasPressedThisFrame;
        crouchIsPressed = k[Key.LeftCtrl].isPressed;
        interactIsPressed = k[Key.E].isPressed;
        usePrimaryIsPressed = k[Key.Q].isPressed;
        usePrimaryWasPressed = k[Key.Q].wasPressedThisFrame;
        usePrimaryWasReleased = k[Key.Q].wasReleasedThisFrame;
    }
}

/// <summary>The player behind a scout: the item slots it carries.</summary>
public class Player : MonoBehaviourPun
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };

    public ItemSlot GetItemSlot(byte slotID) => slotID < itemSlots.Length ? itemSlots[slotID] : null;

    /// <summary>Empties the slot; the item in hand goes with it when the slot is the one held.</summary>
    public void EmptySlot(Optionable<byte> slot, bool fromRPC = false)
    {
        if (!slot.IsSome || slot.Value >= itemSlots.Length) return;
        var s = itemSlots[slot.Value];
        var items = GetComponent<CharacterItems>();
        var c = GetComponent<Character>();
        if (items != null && items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == slot.Value && c.data.currentItem != null)
            items.Unequip(true);
        s.prefab = null;
        s.data = null;
    }
}

[Serializable]
public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte id) { itemSlotID = id; }

    public bool IsEmpty() => prefab == null;
}

/// <summary>The items a scout holds: the selected slot and the item in hand.</summary>
public class CharacterItems : MonoBehaviourPun
{
    public Optionable<byte> currentSelectedSlot;

    private Character Owner => GetComponent<Character>();

    /// <summary>Puts a new item of that name into the selected slot (or the first empty one) and holds it.</summary>
    public bool SpawnItemInHand(string itemName)
    {
        var db = SingletonAsset<ItemDatabase>.Instance;
        var prefab = db != null ? db.itemLookup.Values.FirstOrDefault(i => i != null && i.gameObject.name == itemName) : null;
        if (prefab == null) return false;
        return Give(prefab, new ItemInstanceData());
    }

    /// <summary>Puts the item into a free slot (the selected one first) with its data, and holds it.</summary>
    public bool Give(Item prefab, ItemInstanceData data)
    {
        var p = Owner.player;
        int slot = currentSelectedSlot.IsSome && p.itemSlots[currentSelectedSlot.Value].IsEmpty() ? currentSelectedSlot.Value
            : Array.FindIndex(p.itemSlots, s => s.IsEmpty());
        if (slot < 0) return false;
        Unequip(false);
        p.itemSlots[slot].prefab = prefab;
        p.itemSlots[slot].data = data ?? new ItemInstanceData();
        Equip((byte)slot);
        return true;
    }

    /// <summary>Holds the item of the slot: a live copy of it in the hand.</summary>
    public void Equip(byte slot)
    {
        var c = Owner;
        Unequip(false);
        currentSelectedSlot = Optionable<byte>.Some(slot);
        var s = c.player.itemSlots[slot];
        if (s.IsEmpty()) return;
        var go = PhotonNetwork.Instantiate("0_Items/" + s.prefab.gameObject.name, HandPosition(), c.transform.rotation);
        if (go == null) go = Instantiate(s.prefab.gameObject, HandPosition(), c.transform.rotation);
        go.SetActive(true);
        var item = go.GetComponent<Item>();
        item.data = s.data;
        item.Hold(c);
        c.data.currentItem = item;
    }

    /// <summary>Lets go of the item in hand; destroyed, its slot keeps it.</summary>
    public void Unequip(bool destroy)
    {
        var c = Owner;
        var held = c.data.currentItem;
        c.data.currentItem = null;
        if (held != null) Destroy(held.gameObject);
    }

    public Vector3 HandPosition()
    {
        var hand = Owner.GetBodypart(BodypartType.Hand_R);
        return hand != null ? hand.transform.position + Owner.data.lookDirection_Flat * 0.3f : Owner.Center;
    }

    /// <summary>Drops the item of a slot into the world at the given place, with its data.</summary>
    [PunRPC]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPos, Vector3 velocity, Quaternion rotation,
        ItemInstanceData itemInstanceData, bool fromOther)
    {
        var p = Owner.player;
        var slot = p.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        var prefab = slot.prefab;
        p.EmptySlot(Optionable<byte>.Some(slotID), true);
        if (!PhotonNetwork.IsMasterClient) return;
        var go = PhotonNetwork.InstantiateItemRoom(prefab.gameObject.name, spawnPos, rotation);
        if (go == null) return;
        var item = go.GetComponent<Item>();
        item.data = itemInstanceData ?? new ItemInstanceData();
        if (item.rig != null) item.rig.linearVelocity = velocity * (1f + throwCharge);
    }
}
