// Stands in for the host game (PEAK's Assembly-CSharp): items, their data entries and actions, the
// item database with the game's base items (built in code as plain prefabs, registered with Resources
// under "0_Items/NAME"), cooking, lanterns, parasols and bugles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

public enum ItemState { Ground, Held, InBackpack }

public enum DataEntryKey { ItemUses, Durability, CookedAmount, ItemUseFuel }

[Serializable]
public abstract class DataEntryValue { }

[Serializable]
public class FloatItemData : DataEntryValue { public float Value; }

[Serializable]
public class IntItemData : DataEntryValue { public int Value; }

[Serializable]
public class OptionableIntItemData : DataEntryValue { public bool HasData; public int Value; }

/// <summary>The data an item carries with it (in hand, in a slot, on the ground).</summary>
public class ItemInstanceData
{
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public bool HasData(DataEntryKey key) => data.ContainsKey(key);

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        var value = new T();
        data[key] = value;
        return value;
    }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out var v) ? v as T : null;
        return value != null;
    }
}

[Serializable]
public class ItemUIData
{
    public string itemName = "";
    public string mainInteractPrompt = "", secondaryInteractPrompt = "";
    public Texture2D icon, altIcon;
    public bool hasAltIcon, hasColorBlindIcon, hideFuel;
    public bool hasMainInteract = true, hasSecondInteract;
}

public class Item : MonoBehaviourPun, IInteractible
{
    [Flags]
    public enum ItemTags { None = 0, Food = 1, Mystical = 2 }

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public int totalUses;
    public bool canUseOnFriend = true;
    public int carryWeight = 1;
    public ItemTags itemTags;
    public ItemState itemState = ItemState.Ground;
    public Character holderCharacter;
    public Rigidbody rig;
    public ItemCooking cooking;
    [NonSerialized] public ItemInstanceData data = new ItemInstanceData();
    private bool _consumed;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
        cooking = GetComponent<ItemCooking>();
    }

    public void Hold(Character holder)
    {
        holderCharacter = holder;
        itemState = ItemState.Held;
        if (rig != null) rig.isKinematic = true;
    }

    private void Update()
    {
        if (holderCharacter != null)
        {
            transform.SetPositionAndRotation(holderCharacter.refs.items.HandPosition(), holderCharacter.transform.rotation);
            return;
        }
        // On the ground it falls until it rests on something.
        if (rig == null || rig.isKinematic) return;
        float dt = Time.deltaTime;
        var v = rig.linearVelocity + Physics.gravity * dt;
        var step = v * dt;
        int mask = ~LayerMask.GetMask("Character", "Item");
        if (step.y < 0f && Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out var hit, 0.1f - step.y + 0.05f, mask, QueryTriggerInteraction.Ignore))
        {
            transform.position = hit.point;
            rig.linearVelocity = Vector3.zero;
            rig.isKinematic = true;
            return;
        }
        rig.linearVelocity = v;
        transform.position += step;
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new() =>
        data.TryGetDataEntry<T>(key, out var value) ? value : data.RegisterNewEntry<T>(key);

    public bool HasData(DataEntryKey key) => data.HasData(key);

    /// <summary>Sets the uses left as a share of all: a count for an item with uses, else a fraction.</summary>
    public void SetUseRemainingPercentage(float percentage)
    {
        data.data.TryGetValue(DataEntryKey.ItemUses, out var entry);
        if (entry is OptionableIntItemData || (entry == null && totalUses > 0))
        {
            var uses = GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            uses.HasData = true;
            uses.Value = Mathf.RoundToInt(percentage * totalUses);
        }
        else GetData<FloatItemData>(DataEntryKey.ItemUses).Value = percentage;
    }

    public string GetItemName(ItemInstanceData instanceData = null) => LocalizedText.GetText("NAME_" + UIData.itemName);

    public string GetName() => GetItemName();

    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation)
    {
        if (rig != null) rig.isKinematic = value;
        transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>Runs the item's actions that the selector picks.</summary>
    public void RunActions(Func<ItemAction, bool> which)
    {
        foreach (var action in GetComponents<ItemAction>())
            if (action != null && which(action))
            {
                action.item = this;
                action.RunAction();
            }
    }

    /// <summary>The use is done: the cast actions run, and one use is spent.</summary>
    public void FinishCastPrimary()
    {
        RunActions(a => a.OnCastFinished);
        if (totalUses <= 0 || _consumed) return;
        var uses = GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData) { uses.HasData = true; uses.Value = totalUses; }
        uses.Value--;
        if (uses.Value <= 0) StartCoroutine(ConsumeDelayed());
    }

    /// <summary>Eaten or used up, after the given delay.</summary>
    public void UseConsumable(float delay)
    {
        StartCoroutine(ConsumeAfter(delay));
    }

    private IEnumerator ConsumeAfter(float delay)
    {
        yield return new WaitForSeconds(delay);
        yield return ConsumeDelayed();
    }

    /// <summary>Consumes the item a frame later: its consume actions run (unless ignored), and it
    /// leaves its holder's slot or the world.</summary>
    public IEnumerator ConsumeDelayed(bool ignoreActions = false)
    {
        if (_consumed) yield break;
        _consumed = true;
        yield return null;
        if (!ignoreActions) RunActions(a => a.OnConsumed);
        var holder = holderCharacter;
        if (holder != null && holder.data.currentItem == this && holder.refs.items.currentSelectedSlot.IsSome)
            holder.player.EmptySlot(holder.refs.items.currentSelectedSlot, true);
        else PhotonNetwork.Destroy(gameObject);
    }

    /// <summary>Drops what a backpack holding this item keeps of it.</summary>
    public void ClearDataFromBackpack()
    {
        if (itemState == ItemState.InBackpack) data = new ItemInstanceData();
    }

    // Picked up from the ground.
    public bool IsInteractible(Character interactor) => holderCharacter == null && itemState == ItemState.Ground;

    public void Interact(Character interactor)
    {
        var db = SingletonAsset<ItemDatabase>.Instance;
        if (interactor == null || db == null || !db.itemLookup.TryGetValue(itemID, out var prefab)) return;
        if (interactor.refs.items.Give(prefab, data)) PhotonNetwork.Destroy(gameObject);
    }

    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "PICK UP";
}

/// <summary>The game's item table: every item by its id.</summary>
public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

/// <summary>An inventory slot of the HUD.</summary>
public class InventoryItemUI : MonoBehaviour
{
    public RawImage icon;
}

public class ItemActionBase : MonoBehaviour
{
    public Item item;

    protected virtual void Awake() { if (item == null) item = GetComponent<Item>(); }
}

/// <summary>Something an item does when it is pressed, when its use is cast, or when it is consumed.</summary>
public class ItemAction : ItemActionBase
{
    public bool OnPressed, OnCastFinished, OnConsumed;

    public virtual void RunAction() { }

    protected Character Holder => item != null && item.holderCharacter != null ? item.holderCharacter : Character.localCharacter;
}

/// <summary>Consumes the item.</summary>
public class Action_Consume : ItemAction
{
    public override void RunAction() => item.StartCoroutine(item.ConsumeDelayed());
}

public class Action_RestoreHunger : ItemAction
{
    public float restorationAmount = 0.2f;

    public override void RunAction() =>
        Holder?.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount);
}

public class Action_GiveExtraStamina : ItemAction
{
    public float amount = 0.2f;

    public override void RunAction() => Holder?.AddExtraStamina(amount);
}

public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;

    public override void RunAction()
    {
        var c = Holder;
        if (c == null) return;
        if (changeAmount >= 0f) c.refs.afflictions.AddStatus(statusType, changeAmount);
        else c.refs.afflictions.SubtractStatus(statusType, -changeAmount);
    }
}

/// <summary>Poisons the eater after a delay, a little every second for a while.</summary>
public class Action_InflictPoison : ItemAction
{
    public float delay = 2f, inflictionTime = 10f, poisonPerSecond = 0.02f;

    public override void RunAction()
    {
        var c = Holder;
        if (c != null) c.StartCoroutine(Poison(c, delay, inflictionTime, poisonPerSecond));
    }

    private static IEnumerator Poison(Character c, float delay, float time, float perSecond)
    {
        yield return new WaitForSeconds(delay);
        for (float t = 0f; t < time && c != null; t += Time.deltaTime)
        {
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, perSecond * Time.deltaTime);
            yield return null;
        }
    }
}

/// <summary>
/// These have empty bodies in this stub, so running them as item actions does nothing; in the game
/// each carries its own effect.
/// </summary>
public class Action_ApplyAffliction : ItemAction { }
public class Action_ApplyMassAffliction : ItemAction { }
public class Action_Spawn : ItemAction { }
public class Action_StrangeGem : ItemAction { }
public class MagicBugle : ItemAction { }
public class BingBongShieldWhileHolding : MonoBehaviour { }
/// <summary>Marks an item as one that luggage can hold.</summary>
public class LootData : MonoBehaviour { }

namespace Peak
{
    public class Action_HealingGem : ItemAction { }
    public class AmuletBase : MonoBehaviour { }
}

/// <summary>Changes a status of every scout within its radius, by an amount a second.</summary>
public class StatusField : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
    public float changePerSecond = -0.02f, radius = 3f;

    private void Update()
    {
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || Vector3.Distance(c.Center, transform.position) > radius) continue;
            float a = changePerSecond * Time.deltaTime;
            if (a >= 0f) c.refs.afflictions.AddStatus(statusType, a);
            else c.refs.afflictions.SubtractStatus(statusType, -a);
        }
    }
}

public class BananaPeel : MonoBehaviour
{
    public SFX_Instance[] slipSFX = new SFX_Instance[0];
}

public class VineShooter : MonoBehaviour
{
    public GameObject vinePrefab;
}

/// <summary>A lantern: using it lights or puts it out; lit, it burns its fuel.</summary>
public class Lantern : ItemAction
{
    public Light lanternLight;
    public float lightIntensity = 1f;
    public float startingFuel = 120f;
    public bool lit;

    public override void RunAction()
    {
        if (!lit && item.GetData<FloatItemData>(DataEntryKey.ItemUseFuel).Value <= 0f) return;
        lit = !lit;
    }

    private void Start()
    {
        if (item != null && !item.HasData(DataEntryKey.ItemUseFuel)) item.GetData<FloatItemData>(DataEntryKey.ItemUseFuel).Value = 1f;
    }

    private void Update()
    {
        if (item == null) return;
        var fuel = item.GetData<FloatItemData>(DataEntryKey.ItemUseFuel);
        if (lit) fuel.Value = Mathf.Max(0f, fuel.Value - Time.deltaTime / Mathf.Max(1f, startingFuel));
        if (fuel.Value <= 0f) lit = false;
        if (lanternLight != null) { lanternLight.intensity = lit ? lightIntensity : 0f; lanternLight.enabled = lit; }
    }
}

/// <summary>A parasol: pressing it opens or closes it; open, it slows its holder's fall.</summary>
public class Parasol : ItemAction
{
    public bool isOpen;
    public GameObject openModel, closedModel;

    private const float SinkSpeed = 3f;

    public override void RunAction() => ToggleOpen();

    public void ToggleOpen()
    {
        isOpen = !isOpen;
        if (openModel != null) openModel.SetActive(isOpen);
        if (closedModel != null) closedModel.SetActive(!isOpen);
    }

    // Open over a falling holder: the body sinks no faster than SinkSpeed (m/s), and as a slow sink is
    // no fall from a height, the fall's top follows the holder down.
    private void Update()
    {
        var holder = item != null ? item.holderCharacter : null;
        if (!isOpen || holder == null || holder.data.isGrounded) return;
        foreach (var p in holder.refs.ragdoll.partList)
            if (p.Rig.linearVelocity.y < -SinkSpeed) p.Rig.linearVelocity = new Vector3(p.Rig.linearVelocity.x, -SinkSpeed, p.Rig.linearVelocity.z);
        holder.refs.movement.ResetFall();
    }
}

/// <summary>A bugle: held use plays a note at a wobbling pitch.</summary>
public class BugleSFX : MonoBehaviour
{
    public bool hold;
    public AudioClip[] bugle = new AudioClip[0];
    public AudioSource buglePlayer;
    public MagicBugle magicBugle;
    public ParticleSystem particle1, particle2;
    public float pitchMin = 0.9f, pitchMax = 1.1f, pitchWobble = 0.05f, volume = 0.5f;

    private void Update()
    {
        var item = GetComponent<Item>();
        var holder = item != null ? item.holderCharacter : null;
        bool now = holder != null && holder.input.usePrimaryIsPressed;
        if (now && !hold && buglePlayer != null && bugle.Length > 0)
        {
            buglePlayer.clip = bugle[UnityEngine.Random.Range(0, bugle.Length)];
            buglePlayer.pitch = UnityEngine.Random.Range(pitchMin, pitchMax);
            buglePlayer.volume = volume;
            buglePlayer.Play();
        }
        if (now && buglePlayer != null) buglePlayer.pitch += UnityEngine.Random.Range(-pitchWobble, pitchWobble) * Time.deltaTime;
        if (!now && hold && buglePlayer != null) buglePlayer.Stop();
        hold = now;
    }
}

/// <summary>Cooking over a fire: each cook counts up, triggers the extra behaviours due and, unless
/// ignored, darkens the item.</summary>
public class ItemCooking : MonoBehaviourPun
{
    public Item item;
    public AdditionalCookingBehavior[] additionalCookingBehaviors = new AdditionalCookingBehavior[0];
    public bool ignoreDefaultCookBehavior;

    private void Awake() { if (item == null) item = GetComponent<Item>(); }

    public void FinishCooking()
    {
        var cooked = item.GetData<IntItemData>(DataEntryKey.CookedAmount);
        cooked.Value++;
        if (!ignoreDefaultCookBehavior)
            foreach (var r in GetComponentsInChildren<MeshRenderer>())
                if (r.sharedMaterial != null) r.material.color *= 0.8f;
        foreach (var b in additionalCookingBehaviors)
        {
            if (b == null || cooked.Value < b.cookedAmountToTrigger || (b.onlyOnce && b.triggered)) continue;
            b.triggered = true;
            b.itemCooking = this;
            b.TriggerBehaviour(cooked.Value);
        }
    }
}

[Serializable]
public abstract class AdditionalCookingBehavior
{
    public int cookedAmountToTrigger = 1;
    public bool onlyOnce;
    [NonSerialized] public ItemCooking itemCooking;
    [NonSerialized] public bool triggered;

    public abstract void TriggerBehaviour(int cookedAmount);
}

/// <summary>The game's base items, built as plain prefabs: the parts the plug-in looks for by name,
/// and the components it finds on them.</summary>
public static class BaseItems
{
    public static void Build(ItemDatabase db)
    {
        ushort id = 1;
        GameObject Make(string name, params string[] parts)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("Item") };
            Resources.Register("0_Items/" + name, go);
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            foreach (var p in parts) Part(go.transform, p);
            var it = go.AddComponent<Item>();
            it.itemID = id++;
            it.UIData.itemName = name.ToUpperInvariant().Replace(' ', '_');
            db.itemLookup[it.itemID] = it;
            return go;
        }
        T Add<T>(GameObject go, bool pressed = false, bool cast = false, bool consumed = false) where T : ItemAction
        {
            var a = go.AddComponent<T>();
            a.OnPressed = pressed; a.OnCastFinished = cast; a.OnConsumed = consumed;
            return a;
        }
        GameObject Food(string name, string part, float hunger, float stamina)
        {
            var go = Make(name, part, "Hand");
            go.AddComponent<LootData>();
            Add<Action_RestoreHunger>(go, consumed: true).restorationAmount = hunger;
            if (stamina > 0f) Add<Action_GiveExtraStamina>(go, consumed: true).amount = stamina;
            Add<Action_Consume>(go, cast: true);
            go.GetComponent<Item>().itemTags = Item.ItemTags.Food;
            return go;
        }

        var granola = Food("Granola Bar", "GranolaBar", 0.2f, 0.2f);
        granola.AddComponent<ItemCooking>();
        foreach (var n in new[] { "Napberry", "Kingberry Purple", "Kingberry Yellow", "Kingberry Green", "Clusterberry Red",
                                  "Item_Honeycomb", "MedicinalRoot", "Mushroom Normie", "Mushroom Chubby", "Mushroom Lace",
                                  "Mushroom Cluster", "Mushroom Glow" })
            Food(n, n.Replace(" ", ""), 0.1f, 0.05f);
        var poison = Food("Mushroom Normie Poison", "MushroomNormie", 0.1f, 0f);
        Add<Action_InflictPoison>(poison, consumed: true);

        var drink = Make("Energy Drink", "EnergyDrink", "Hand");
        drink.AddComponent<LootData>();
        var wake = Add<Action_ModifyStatus>(drink, consumed: true);
        wake.statusType = CharacterAfflictions.STATUSTYPE.Drowsy; wake.changeAmount = -0.3f;
        var jitter = Add<Action_ModifyStatus>(drink, consumed: true);
        jitter.statusType = CharacterAfflictions.STATUSTYPE.Hunger; jitter.changeAmount = 0.05f;
        Add<Action_GiveExtraStamina>(drink, consumed: true).amount = 0.25f;
        Add<Action_ApplyAffliction>(drink, consumed: true);
        Add<Action_Spawn>(drink, consumed: true);
        Add<Action_Consume>(drink, cast: true);

        var parasol = Make("Parasol", "Parasol Open", "Parasol Closed", "Parasol.001");
        var ps = Add<Parasol>(parasol, pressed: true);
        ps.openModel = parasol.transform.Find("Parasol Open").gameObject;
        ps.closedModel = parasol.transform.Find("Parasol Closed").gameObject;
        ps.openModel.SetActive(false);
        parasol.AddComponent<LootData>();

        foreach (var (name, fuel, intensity) in new[] { ("Lantern", 120f, 1.5f), ("Lantern_Faerie", 180f, 1f) })
        {
            var go = Make(name);
            var frame = name == "Lantern_Faerie" ? Part(go.transform, "FaerieLantern") : go.transform;
            Part(frame, "Lantern"); Part(frame, "Glass");
            Part(frame, "test-vfx-fire (2)", false).gameObject.AddComponent<ParticleSystem>();
            Part(frame, "FakeLight", false).gameObject.AddComponent<ParticleSystem>();
            var lantern = Add<Lantern>(go, cast: true);
            lantern.startingFuel = fuel; lantern.lightIntensity = intensity;
            lantern.lanternLight = Part(frame, "Light", false).gameObject.AddComponent<Light>();
            if (name == "Lantern_Faerie") Part(go.transform, "Field", false).gameObject.AddComponent<StatusField>();
            go.AddComponent<LootData>();
        }

        foreach (var name in new[] { "Amulet_Healing" })
        {
            var go = Make(name, "Medallion_Turtle", "AmuletGlow");
            Add<Action_StrangeGem>(go, cast: true);
            Add<Peak.Action_HealingGem>(go, cast: true);
            go.AddComponent<Peak.AmuletBase>();
            go.GetComponent<Item>().itemTags = Item.ItemTags.Mystical;
        }

        var idol = Make("AncientIdol", "Bing Bong statue");
        idol.AddComponent<BingBongShieldWhileHolding>();
        idol.GetComponent<Item>().carryWeight = 4;

        var bugle = Make("Bugle_Magic", "Bugle", "Hand");
        var sfx = bugle.AddComponent<BugleSFX>();
        sfx.buglePlayer = bugle.AddComponent<AudioSource>();
        sfx.buglePlayer.loop = true;
        sfx.particle1 = Part(bugle.transform, "Notes1", false).gameObject.AddComponent<ParticleSystem>();
        sfx.particle2 = Part(bugle.transform, "Notes2", false).gameObject.AddComponent<ParticleSystem>();
        sfx.magicBugle = Add<MagicBugle>(bugle, cast: true);
        Add<Action_ApplyMassAffliction>(bugle, cast: true);

        var sunscreen = Make("Sunscreen", "SunscreenBottle", "Hand");
        sunscreen.GetComponent<Item>().totalUses = 3;
        Add<Action_Spawn>(sunscreen, cast: true);
        sunscreen.AddComponent<LootData>();

        Make("Backpack", "Backpack").GetComponent<Item>().carryWeight = 2;

        var peel = Make("Berry Banana Peel", "Peel");
        var slip = ScriptableObject.CreateInstance<SFX_Instance>();
        slip.name = "SFXI Banana Slip";
        slip.clips = new[] { AudioClip.Create("Banana Slip", 4410, 1, 44100, false) };
        Resources.Register("SFX/" + slip.name, slip);
        peel.AddComponent<BananaPeel>().slipSFX = new[] { slip };

        var vine = new GameObject("ShootableVine") { layer = LayerMask.NameToLayer("Map") };
        Resources.Register("ShootableVine", vine);
        vine.AddComponent<PhotonView>();
        Part(vine.transform, "Mesh");
        vine.AddComponent<JungleVine>().colliderRoot = Part(vine.transform, "Colliders", false);
        Make("ShootVines", "Shooter").AddComponent<VineShooter>().vinePrefab = vine;
    }

    /// <summary>A named child; with a mesh, a blank one that the plug-in can dress.</summary>
    private static Transform Part(Transform parent, string name, bool mesh = true)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        if (mesh)
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            go.AddComponent<MeshRenderer>();
        }
        return go.transform;
    }
}
