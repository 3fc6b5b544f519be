/*
 * Exercises the shrine items on one shared island. It covers database entries and luggage loot,
 * stalls that hand out their item once, a stall that turns away a full inventory, the tanuki
 * trade, waraji wear, the omamori fall charm, and where wind chimes hang. The xUnit class fixture
 * boots and builds the island once for every test. Most tests start by emptying the local
 * character's slots through Unburdened, so they share the island but not the items carried.
 */
using System;
using System.Linq;
using SakuraSanctuary.Core;
using SakuraSanctuary.Game;
using UnityEngine;
using Xunit;
using Zorro.Core;
using Object = UnityEngine.Object;

public class ItemsTests : IClassFixture<ItemsTests.Sanctuary>
{
    /// <summary>One island for the class, as the host starts it. The placeholder art has no roofs,
    /// so each chime host first gets an underside at 2.5 m over its corners.</summary>
    public sealed class Sanctuary
    {
        public readonly SanctuaryState State;

        public Sanctuary()
        {
            TestHost.Boot();
            // These positions are set before TestHost.Island builds the island below.
            foreach (var host in Furin.Hosts)
                SsmModel.Get(host).Positions = new[]
                {
                    new Vector3(-2f, 0f, -2f), new Vector3(2f, 0f, 2f),
                    new Vector3(-1.6f, 2.5f, -1.6f), new Vector3(1.6f, 2.5f, -1.6f),
                    new Vector3(-1.6f, 2.5f, 1.6f), new Vector3(1.6f, 2.5f, 1.6f),
                };
            State = TestHost.Island();
            Assert.NotNull(State);
        }
    }

    private readonly SanctuaryState _s;

    /// <summary>
    /// xUnit hands every test in the class the same fixture instance, so each test sees the island
    /// left by the ones before it.
    /// </summary>
    public ItemsTests(Sanctuary island) { _s = island.State; }

    /// <summary>
    /// Empties every item slot by index and returns the local character, so a test starts with
    /// nothing carried.
    /// </summary>
    private static Character Unburdened()
    {
        var me = Character.localCharacter;
        for (byte i = 0; i < me.player.itemSlots.Length; i++) me.player.EmptySlot(Optionable<byte>.Some(i), true);
        return me;
    }

    /// <summary>
    /// Counts the non-empty slots whose prefab carries the item ID that SakuraItems gives for this
    /// name.
    /// </summary>
    private static int Carried(Character me, string item) =>
        me.player.itemSlots.Count(s => !s.IsEmpty() && s.prefab.itemID == SakuraItems.IdOf(item));

    [Fact]
    public void Items_AreInTheDatabaseAndLuggageUnderTheSanctuaryGivesOne()
    {
        var db = SingletonAsset<ItemDatabase>.Instance;
        Assert.True(db.itemLookup.TryGetValue(SakuraItems.IdOf(SakuraItems.Dango), out var dango));
        Assert.Equal(SakuraItems.Dango, dango.gameObject.name);

        var luggage = new GameObject("LuggageSmall").AddComponent<Luggage>();
        // The luggage is parented under the sanctuary root, the case in which the test expects a
        // Sakura item among its spawns.
        luggage.transform.SetParent(_s.Root.transform, false);
        bool ours = false;
        // GetObjectsToSpawn is called up to 40 times, stopping at the first result that holds an
        // object whose name starts with Sakura.
        for (int i = 0; i < 40 && !ours; i++)
            ours = luggage.GetObjectsToSpawn().Any(o => o.name.StartsWith("Sakura"));
        Assert.True(ours);
    }

    [Fact]
    public void Items_EachStallHandsItsItemOnce()
    {
        var me = Unburdened();
        var stalls = Object.FindObjectsByType<ShrineThing>(FindObjectsSortMode.None);
        var wanted = new (Type, string)[]
        {
            (typeof(DangoPlate), SakuraItems.Dango), (typeof(MatchaStand), SakuraItems.Matcha),
            (typeof(CharmStand), SakuraItems.Omamori), (typeof(FireflyJar), SakuraItems.Hotaru),
            (typeof(UmbrellaRack), SakuraItems.Wagasa), (typeof(DarumaShrine), SakuraItems.Daruma),
        };
        foreach (var (type, item) in wanted)
        {
            // For each stall type, the first interaction with empty hands must give its item, and
            // a second one after emptying the hands must give nothing.
            var stall = stalls.First(x => x.GetType() == type);
            Unburdened();
            stall.Interact(me);
            Assert.True(SakuraItems.Is(me.data.currentItem, item), $"{type.Name} gave {me.data.currentItem?.name}");
            Unburdened();
            stall.Interact(me);
            Assert.Null(me.data.currentItem);
        }
        var daruma = stalls.OfType<DarumaShrine>().First();
        // After the daruma has been handed out, every renderer under the shrine's parent must be
        // switched off.
        Assert.All(daruma.transform.parent.GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled));
    }

    [Fact]
    public void Items_AStallGivesNothingToAFullPocketAndWaits()
    {
        var me = Unburdened();
        var spot = new GameObject("firefly_jar");
        Interactives.Attach(spot, "firefly_jar", 0);
        var jar = spot.GetComponentInChildren<FireflyJar>();
        // One Give per slot fills every slot with dango.
        foreach (var _ in me.player.itemSlots) ShrineItems.Give(me, SakuraItems.Dango);
        var held = me.data.currentItem;

        jar.Interact(me);
        // With every slot full, the jar leaves the held item as it was and hands out no firefly
        // jar; once the selected slot is emptied, the same jar gives it.
        Assert.Same(held, me.data.currentItem);
        Assert.Equal(0, Carried(me, SakuraItems.Hotaru));
        me.player.EmptySlot(me.refs.items.currentSelectedSlot, true);
        jar.Interact(me);
        Assert.True(SakuraItems.Is(me.data.currentItem, SakuraItems.Hotaru));
    }

    [Fact]
    public void Items_TheTanukiTradesTheHeldItemOnce()
    {
        var me = Unburdened();
        var spot = new GameObject("tanuki");                  // a tanuki is placed three times in four
        spot.transform.position = me.Center;
        Interactives.Attach(spot, "tanuki", 0);
        var tanuki = spot.GetComponentInChildren<Tanuki>();
        // With empty hands the tanuki is not usable; after the omamori is given, one step passes
        // before the trade.
        Assert.False(tanuki.Usable(me));                       // empty-handed: nothing to trade
        ShrineItems.Give(me, SakuraItems.Omamori);
        EngineLoop.Step();

        tanuki.Interact(me);
        EngineLoop.Step();
        Assert.Equal(0, Carried(me, SakuraItems.Omamori));
        Assert.StartsWith("Sakura", me.data.currentItem.name);
        // After one trade the omamori is gone, a Sakura item is held, and the tanuki can no longer
        // be used and shows no text.
        Assert.False(tanuki.Usable(me));
        Assert.Equal("", tanuki.Text);
    }

    [Fact]
    public void Items_WarajiInTheSlotsWearWhileWalking()
    {
        var me = Unburdened();
        ShrineItems.Give(me, SakuraItems.Waraji);
        me.refs.items.Equip(2);                                // pocketed, the hand empty
        var slot = me.player.itemSlots.First(s => !s.IsEmpty());
        // Walks 30 units along the flat look direction for 4 seconds with the sandals only
        // pocketed.
        me.WalkTo(me.transform.position + me.data.lookDirection_Flat * 30f);
        EngineLoop.Run(4f);

        Assert.True(slot.data.TryGetDataEntry(DataEntryKey.Durability, out FloatItemData wear));
        // Durability must have dropped below 0.999 while staying at or above 0.98.
        Assert.InRange(wear.Value, 0.98f, 0.999f);
    }

    [Fact]
    public void Items_APocketedOmamoriTakesTheHurtOutOfAHardFallAndIsSpent_ButNotUnderAnOpenWagasa()
    {
        var me = Unburdened();
        me.refs.afflictions.ClearAllStatus();
        ShrineItems.Give(me, SakuraItems.Omamori);
        me.refs.items.Equip(2);
        // A drop from 14 units up, given 4 seconds to land.
        me.WarpPlayerRPC(me.transform.position + Vector3.up * 14f, false);
        EngineLoop.Run(4f);

        // The fall still injures, but by no more than PocketCharms.Bruise, and the charm is used
        // up.
        Assert.InRange(me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 0.001f, PocketCharms.Bruise);
        Assert.Equal(0, Carried(me, SakuraItems.Omamori));

        // The same drop under an open wagasa is a slow sink, not a hard fall: the charm stays.
        Unburdened();
        ShrineItems.Give(me, SakuraItems.Omamori);
        me.refs.items.Equip(2);
        ShrineItems.Give(me, SakuraItems.Wagasa);
        var parasol = me.data.currentItem.GetComponent<Parasol>();
        parasol.ToggleOpen();
        me.WarpPlayerRPC(me.transform.position + Vector3.up * 14f, false);
        // The slower fall under the open wagasa gets 7 seconds instead of 4.
        EngineLoop.Run(7f);
        parasol.ToggleOpen();

        Assert.Equal(1, Carried(me, SakuraItems.Omamori));
    }

    [Fact]
    public void Items_ChimesHangUnderTheirHosts()
    {
        var chimes = Object.FindObjectsByType<Furin>(FindObjectsSortMode.None);
        Assert.NotEmpty(chimes);
        // Each chime hangs either under a host named in Furin.Hosts or under a temple_corridor
        // piece, and at least one hangs under a corridor.
        Assert.All(chimes, f => Assert.True(Furin.Hosts.Contains(f.transform.parent.name)
            || f.transform.parent.name.StartsWith("temple_corridor"), f.transform.parent.name));
        Assert.Contains(chimes, f => f.transform.parent.name.StartsWith("temple_corridor"));
    }
}
