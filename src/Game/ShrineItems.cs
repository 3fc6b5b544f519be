using Photon.Pun;
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Game;

/// <summary>
/// The shrine stalls along the ways: a dango plate, the chaya's matcha, an omamori stand, a
/// firefly jar, a wagasa rack and the daruma each hand the local climber their Sakura item, once
/// per stall and client; the tanuki trades the held item for another, once. The wind chimes are
/// hung under their host structures here too, as the props are attached.
/// </summary>
public static class ShrineItems
{
    private static MaterialLibrary _mats;
    private static int _layer;
    private static Transform _templates;

    /// <summary>
    /// Registers the Sakura items with the material library of this build, and keeps it and the
    /// layer for the chimes hung while the props are attached.
    /// </summary>
    public static void Init(SanctuaryState s, MaterialLibrary mats, int layer, Transform root)
    {
        _mats = mats;
        _layer = layer;
        SakuraItems.Register(mats);
        // The chime template sits under its own holder, apart from the placed props.
        var holder = new GameObject("ShrineTemplates") { layer = layer };
        holder.transform.SetParent(root, false);
        _templates = holder.transform;
    }

    /// <summary>Puts a stall's behaviour on the shrine props that have one, and chimes under their hosts.</summary>
    public static void Attach(GameObject go, string model, int index)
    {
        switch (model)
        {
            case "dango_plate": Stall<DangoPlate>(go, model); break;
            case "chaya": Stall<MatchaStand>(go, model); break;
            case "omamori_stand": Stall<CharmStand>(go, model); break;
            case "firefly_jar": Stall<FireflyJar>(go, model); break;
            case "wagasa_rack": Stall<UmbrellaRack>(go, model); break;
            case "daruma": Stall<DarumaShrine>(go, model); break;
            case "tanuki": Stall<Tanuki>(go, model); break;
        }
        if ((Furin.Hosts.Contains(model) || model.StartsWith("temple_corridor")) && _mats != null)
            Furin.HangUnder(go, model, index, _mats, _layer, _templates);
    }

    /// <summary>
    /// The stall sits on a child of the prop with a box of the model's size, at most 1.2 m on a
    /// side and no higher than the counter, so a large prop such as the chaya is not walled in.
    /// </summary>
    private static void Stall<T>(GameObject go, string model) where T : ShrineThing
    {
        var spot = new GameObject("stall_" + model) { layer = go.layer };
        spot.transform.SetParent(go.transform, false);
        var b = SsmModel.Get(model)?.Bounds ?? new Bounds(Vector3.up * 0.5f, Vector3.one);
        var size = Vector3.Min(Vector3.Max(b.size, Vector3.one * 0.3f), Vector3.one * 1.2f);
        spot.transform.localPosition = new Vector3(b.center.x, Mathf.Min(b.center.y, 1f), b.center.z);
        spot.AddComponent<BoxCollider>().size = size;
        spot.AddComponent<T>();
    }

    /// <summary>Puts a Sakura item into the character's hand; false when the item was never
    /// registered or the hand took nothing (all slots full).</summary>
    public static bool Give(Character c, string itemName)
    {
        if (c == null || !SakuraItems.Ready(itemName)) return false;
        var held = c.data.currentItem;
        c.refs.items.SpawnItemInHand(itemName);
        return c.data.currentItem != held;
    }

    /// <summary>The local climber holds an open wagasa.</summary>
    public static bool UmbrellaUp
    {
        get
        {
            var c = Character.localCharacter;
            var held = c != null ? c.data.currentItem : null;
            if (!SakuraItems.Is(held, SakuraItems.Wagasa)) return false;
            var parasol = held.GetComponent<Parasol>();
            return parasol != null && parasol.isOpen;
        }
    }
}

/// <summary>
/// A stall the local climber interacts with: it hands its Sakura item into the hand, once per
/// stall on each client.
/// </summary>
public abstract class ShrineThing : MonoBehaviour, IInteractible
{
    protected bool Given;

    /// <summary>The Sakura item the stall hands out.</summary>
    protected abstract string ItemName { get; }
    protected abstract string Offer { get; }
    protected abstract string Title { get; }

    public virtual string Text => Given ? "" : Offer;

    public virtual bool Usable(Character c) => c != null && c.IsLocal && !Given && SakuraItems.Ready(ItemName);

    public virtual void Use(Character c)
    {
        if (ShrineItems.Give(c, ItemName)) Given = true;
    }

    public bool IsInteractible(Character interactor) => Usable(interactor);
    public void Interact(Character interactor)
    {
        if (Usable(interactor)) Use(interactor);
    }
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => Text;
    public string GetName() => Title;
}

public sealed class DangoPlate : ShrineThing
{
    protected override string ItemName => SakuraItems.Dango;
    protected override string Offer => "TAKE A DANGO";
    protected override string Title => "Dango";
}

public sealed class MatchaStand : ShrineThing
{
    protected override string ItemName => SakuraItems.Matcha;
    protected override string Offer => "TAKE A BOWL OF MATCHA";
    protected override string Title => "Chaya";
}

public sealed class CharmStand : ShrineThing
{
    protected override string ItemName => SakuraItems.Omamori;
    protected override string Offer => "TAKE AN OMAMORI";
    protected override string Title => "Omamori";
}

public sealed class FireflyJar : ShrineThing
{
    protected override string ItemName => SakuraItems.Hotaru;
    protected override string Offer => "TAKE THE FIREFLY CAGE";
    protected override string Title => "Hotaru";
}

public sealed class UmbrellaRack : ShrineThing
{
    protected override string ItemName => SakuraItems.Wagasa;
    protected override string Offer => "TAKE A WAGASA";
    protected override string Title => "Wagasa";
}

/// <summary>
/// The daruma waiting to be carried to the temple: taken into the hand, it leaves its shrine
/// empty, and CarryRunner holds the ceremony when it arrives.
/// </summary>
public sealed class DarumaShrine : ShrineThing
{
    protected override string ItemName => SakuraItems.Daruma;
    protected override string Offer => "CARRY THE DARUMA";
    protected override string Title => "Daruma";

    public override void Use(Character c)
    {
        base.Use(c);
        if (!Given) return;
        foreach (var r in transform.parent.GetComponentsInChildren<Renderer>()) r.enabled = false;
    }
}

/// <summary>The tanuki takes whatever is in the hand for one of the Sakura items, once.</summary>
public sealed class Tanuki : ShrineThing
{
    protected override string ItemName => "";
    protected override string Offer => "TRADE WITH THE TANUKI";
    protected override string Title => "Tanuki";

    public override bool Usable(Character c) => c != null && c.IsLocal && !Given && c.data.currentItem != null;

    public override void Use(Character c)
    {
        var held = c.data.currentItem;
        // A weighted pick among the loot, never the same item back; LootPick draws nothing four
        // times in ten, so it is asked again.
        GameObject pick = null;
        for (int i = 0; i < 32 && pick == null; i++)
        {
            pick = SakuraItems.LootPick();
            if (pick != null && pick.GetComponent<Item>().itemID == held.itemID) pick = null;
        }
        if (pick == null) return;
        Given = true;
        string gave = held.name;
        PhotonNetwork.Destroy(held.gameObject);
        c.player.EmptySlot(c.refs.items.currentSelectedSlot, true);
        ShrineItems.Give(c, pick.name);
        Plugin.Log.LogInfo($"tanuki: traded {gave} for {pick.name}");
    }
}
