/*
 * Builds a set of custom items by cloning vanilla item prefabs from the game's item database,
 * reskinning each copy with an embedded icon and model, and retuning or replacing its item
 * actions. Register is the entry point. It makes an inactive root, clones the base item named in
 * each Def, passes the clone to Dress, then writes it into the item database, the local Prefabs
 * map, Photon's pool cache and the localization table before adding it to Registered. EnsurePool
 * lets Photon instantiate the copies by "0_Items/" plus their name. It either fills a
 * DefaultPool's cache or wraps any other pool in SakuraPool. LootPick, Ready and the Dango grill
 * check rely on Registered, which stays empty until Register has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using SakuraSanctuary.Core;
using UnityEngine;
using Zorro.Core;

namespace SakuraSanctuary.Game;

/// <summary>Sakura-themed items built on vanilla ones: each copy gets its own
/// name, icon, model and tuned behaviour. Built once as templates and
/// registered in the item database under its own id.</summary>
public static class SakuraItems
{
    /// <summary>
    /// Each constant serves as the key into Defs and Registered, the GameObject name of the copy,
    /// the label Dress switches on, and the tail of the Photon prefab id "0_Items/" + name.
    /// </summary>
    public const string Wagasa = "SakuraWagasa";
    public const string Hotaru = "SakuraHotaruKago";
    public const string Dango = "SakuraDango";
    public const string Matcha = "SakuraMatcha";
    public const string Omamori = "SakuraOmamori";
    public const string Daruma = "SakuraDaruma";
    public const string YakiDango = "SakuraYakiDango";
    public const string NekoPlush = "SakuraNekoPlush";
    public const string Onigiri = "SakuraOnigiri";
    public const string Taiyaki = "SakuraTaiyaki";
    public const string SakuraMochi = "SakuraMochi";
    public const string Waraji = "SakuraWaraji";
    public const string Kokeshi = "SakuraKokeshi";
    public const string Resin = "SakuraResin";
    public const string Tsukiyotake = "SakuraTsukiyotake";
    public const string Shiitake = "SakuraShiitake";
    public const string HikariGoke = "SakuraHikariGoke";
    public const string KamiShizuku = "SakuraKamiShizuku";
    public const string Sakuranbo = "SakuraSakuranbo";
    public const string BruceTheMeanie = "SakuraBruceTheMeanie";

    /// <summary>
    /// Parent of every template. Once it is non-null, Register has run and later calls only repeat
    /// EnsurePool. It stays inactive, so the clones under it are inactive in the hierarchy.
    /// </summary>
    private static GameObject? _root;

    /// <summary>
    /// Holds only the items that were cloned and written to the database. Items skipped for a
    /// missing base or a clashing id never appear here.
    /// </summary>
    private static readonly Dictionary<string, Item> Registered = new();
    /// <summary>
    /// Outcome lines from Register, Swap, Model and EnsurePool, appended in call order. Nothing in
    /// this class clears it.
    /// </summary>
    public static readonly List<string> Report = new();

    /// <summary>Relative weights of the items LootPick draws from.</summary>
    private static readonly (string, float)[] Loot =
    {
        (Dango, 24), (Matcha, 16), (Onigiri, 16), (Wagasa, 12), (Omamori, 12),
        (Hotaru, 12), (Taiyaki, 11), (SakuraMochi, 11), (Waraji, 9.0f), (Resin, 9.0f),
        (Kokeshi, 8.0f), (NekoPlush, 8.0f), (YakiDango, 6.0f), (Tsukiyotake, 5.0f),
    };

    /// <summary>
    /// Keyed by the Photon prefab id "0_Items/" + name. SakuraPool.Instantiate reads it live, so
    /// entries added after a pool is wrapped are still found.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Prefabs = new();

    /// <summary>
    /// Base must equal a vanilla item's GameObject name exactly, or the entry is skipped. Key
    /// becomes "NAME_" + Key in the localization table. Icon names an embedded image. The array
    /// order sets the registration order and the order of names in the final Report line.
    /// </summary>
    private static readonly Def[] Defs =
    {
        new Def { Name = Wagasa, Base = "Parasol", Id = 58100, Key = "SAKURA_WAGASA", En = "Wagasa", De = "Wagasa", Icon = "wagasa_closed" },
        new Def { Name = Hotaru, Base = "Lantern_Faerie", Id = 58101, Key = "SAKURA_HOTARU", En = "Firefly Cage", De = "Glühwürmchen-Käfig", Icon = "firefly_jar" },
        new Def { Name = Dango, Base = "Granola Bar", Id = 58102, Key = "SAKURA_DANGO", En = "Hanami Dango", De = "Hanami-Dango", Icon = "dango_skewer" },
        new Def { Name = Matcha, Base = "Energy Drink", Id = 58103, Key = "SAKURA_MATCHA", En = "Matcha", De = "Matcha", Icon = "matcha_bowl" },
        new Def { Name = Omamori, Base = "Amulet_Healing", Id = 58104, Key = "SAKURA_OMAMORI", En = "Omamori", De = "Omamori", Icon = "omamori" },
        new Def { Name = Daruma, Base = "AncientIdol", Id = 58105, Key = "SAKURA_DARUMA", En = "Daruma", De = "Daruma", Icon = "daruma" },
        new Def { Name = YakiDango, Base = "Granola Bar", Id = 58106, Key = "SAKURA_YAKIDANGO", En = "Yaki Dango", De = "Yaki-Dango", Icon = "dango_yaki" },
        new Def { Name = NekoPlush, Base = "Bugle_Magic", Id = 58107, Key = "SAKURA_NEKOPLUSH", En = "Neko Plush", De = "Neko-Plüschtier", Icon = "neko_plush" },
        new Def { Name = Onigiri, Base = "Granola Bar", Id = 58108, Key = "SAKURA_ONIGIRI", En = "Onigiri", De = "Onigiri", Icon = "onigiri" },
        new Def { Name = Taiyaki, Base = "Granola Bar", Id = 58109, Key = "SAKURA_TAIYAKI", En = "Taiyaki", De = "Taiyaki", Icon = "taiyaki" },
        new Def { Name = SakuraMochi, Base = "Granola Bar", Id = 58110, Key = "SAKURA_SAKURAMOCHI", En = "Sakura Mochi", De = "Sakura-Mochi", Icon = "sakura_mochi" },
        new Def { Name = Waraji, Base = "Amulet_Healing", Id = 58111, Key = "SAKURA_WARAJI", En = "Waraji (straw sandals)", De = "Waraji (Strohsandalen)", Icon = "waraji" },
        new Def { Name = Kokeshi, Base = "Sunscreen", Id = 58112, Key = "SAKURA_KOKESHI", En = "Kokeshi Echo Doll", De = "Kokeshi-Echolotse", Icon = "kokeshi" },
        new Def { Name = Resin, Base = "Sunscreen", Id = 58113, Key = "SAKURA_RESIN", En = "Sakura Resin", De = "Sakura-Harz", Icon = "sakura_resin" },
        new Def { Name = Tsukiyotake, Base = "Mushroom Normie Poison", Id = 58114, Key = "SAKURA_TSUKIYOTAKE", En = "Tsukiyotake", De = "Tsukiyotake", Icon = "tsukiyotake" },
        new Def { Name = Shiitake, Base = "Granola Bar", Id = 58115, Key = "SAKURA_SHIITAKE", En = "Shiitake", De = "Shiitake", Icon = "shiitake" },
        new Def { Name = HikariGoke, Base = "Lantern_Faerie", Id = 58116, Key = "SAKURA_HIKARIGOKE", En = "Hikari-goke Jar", De = "Hikari-goke-Glas", Icon = "hikarigoke_jar" },
        new Def { Name = KamiShizuku, Base = "Energy Drink", Id = 58117, Key = "SAKURA_KAMISHIZUKU", En = "Kami no Shizuku", De = "Kami no Shizuku", Icon = "kami_shizuku" },
        new Def { Name = Sakuranbo, Base = "Granola Bar", Id = 58118, Key = "SAKURA_SAKURANBO", En = "Sakuranbo (Cherries)", De = "Sakuranbo (Kirschen)", Icon = "sakuranbo" },
        new Def { Name = BruceTheMeanie, Base = "Granola Bar", Id = 58119, Key = "SAKURA_BRUCEMEANIE", En = "Bruce The Meanie", De = "Bruce The Meanie", Icon = "bruce_meanie" },
    };

    /// <summary>Adds an action that fires at the same moment as the item's own:
    /// on cast if any of them fires on cast, else on consumption, else on cast.</summary>
    private static T AddAction<T>(GameObject go) where T : ItemAction
    {
        // The new component is added first, so GetComponents on the next line returns it too and
        // has to filter it out.
        var action = go.AddComponent<T>();
        var others = go.GetComponents<ItemAction>().Where(x => x != action).ToList();
        // For example, if the remaining actions only fire OnConsumed, the new one gets OnConsumed.
        // With no other actions at all it falls back to OnCastFinished.
        if (others.Any(x => x.OnCastFinished)) action.OnCastFinished = true;
        else if (others.Any(x => x.OnConsumed)) action.OnConsumed = true;
        else action.OnCastFinished = true;
        // The caller sets the action's fields after it is returned. The trigger is therefore fixed
        // by whatever actions exist at the moment of the call.
        return action;
    }

    /// <summary>A weighted pick among the registered items, or none at all
    /// four times in ten.</summary>
    public static GameObject? LootPick()
    {
        // Random.value lies in [0, 1], so a value above 0.6 gives no item about 40% of the time.
        if (UnityEngine.Random.value > 0.6f) return null;
        // Only registered names add to the total, so a skipped item takes no share of the draw.
        // With all fourteen Loot entries registered the total is 159.
        var total = 0f;
        foreach (var (name, weight) in Loot)
            if (Registered.ContainsKey(name)) total += weight;
        // Worked example: a value of 0.5 gives a roll of 79.5. Subtracting Dango 24, Matcha 16,
        // Onigiri 16, Wagasa 12 and Omamori 12 leaves -0.5, so Omamori is returned.
        var roll = UnityEngine.Random.value * total;
        foreach (var (name, weight) in Loot)
        {
            if (!Registered.TryGetValue(name, out var it)) continue;
            roll -= weight;
            if (roll <= 0f) return it.gameObject;
        }
        // Reached when no Loot entry is registered, since no weight is then subtracted. Items
        // outside Loot, such as Daruma or Shiitake, are never drawn here.
        return null;
    }

    /// <summary>
    /// Reads Defs rather than Registered, so it returns an id even for an item that was skipped. A
    /// name missing from Defs makes First throw InvalidOperationException.
    /// </summary>
    public static ushort IdOf(string name) => Defs.First(d => d.Name == name).Id;

    /// <summary>
    /// Compares the id numerically. A null item gives false before IdOf is called.
    /// </summary>
    public static bool Is(Item? it, string name) => it != null && it.itemID == IdOf(name);

    /// <summary>Whether the template for this item was registered.</summary>
    public static bool Ready(string name) => Registered.ContainsKey(name);

    /// <summary>
    /// Must run while the ItemDatabase singleton is available, and mats must resolve the material
    /// slot names of the embedded models.
    /// </summary>
    public static void Register(MaterialLibrary mats)
    {
        // A repeat call only re-applies EnsurePool, for example after another pool has replaced
        // Photon's, and clones nothing again.
        if (_root != null) { EnsurePool(); return; }
        // These four setup calls run only on the first call, before any template exists.
        SanctuaryAudio.Make();
        KokeshiSong.Hook();
        BruceMeanie.Hook();
        SakuraResin.Hook();
        _root = new GameObject("SakuraItemTemplates");
        // Clones made under this root are inactive in the hierarchy, so Unity does not run Awake
        // or Update on their components while they sit here as templates.
        _root.SetActive(false);   // templates are never loot by themselves
        // Keeps the templates and the _root guard alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var db = SingletonAsset<ItemDatabase>.Instance;
        // _root is already set at this point, so later calls take the early path at the top and do
        // not try again.
        if (db == null) { Report.Add("items: no item database"); return; }
        // Runs before the loop, while Prefabs may still be empty. A DefaultPool gets each new
        // entry at the cache write below, and a wrapped pool reads Prefabs on demand.
        EnsurePool();
        foreach (var def in Defs)
        {
            // Takes the first database item whose GameObject name matches, so a Base name shared
            // by several items resolves to one of them.
            var @base = db.itemLookup.Values.FirstOrDefault(i => i != null && i.gameObject.name == def.Base);
            if (@base == null) { Report.Add($"items: vanilla {def.Base} missing, {def.Name} skipped"); continue; }
            // An id slot that already holds an object named def.Name is overwritten. A slot held
            // by any other item skips this Def.
            if (db.itemLookup.TryGetValue(def.Id, out var taken) && taken != null && taken.gameObject.name != def.Name)
            { Report.Add($"items: id {def.Id} already used by {taken.gameObject.name}, {def.Name} skipped"); continue; }
            // The copy is parented under the inactive root and keeps the base's own active flag,
            // which SakuraPool handles when it instantiates copies.
            var go = UnityEngine.Object.Instantiate(@base.gameObject, _root.transform);
            go.name = def.Name;
            var it = go.GetComponent<Item>();
            it.itemID = def.Id;
            // The display name becomes the localization key that Localize fills under "NAME_" +
            // Key.
            it.UIData.itemName = def.Key;
            var icon = Embedded.Icon(def.Icon);
            // Without an embedded icon the copy keeps the base item's icon and alternate icons.
            if (icon != null)
            {
                it.UIData.icon = icon;
                it.UIData.altIcon = icon;
                // Both flags are cleared, so only the new icon is used and none of the base's
                // variants.
                it.UIData.hasAltIcon = false;
                it.UIData.hasColorBlindIcon = false;
            }
            // No loot-table data on the copies.
            foreach (var ld in go.GetComponents<LootData>()) UnityEngine.Object.DestroyImmediate(ld);
            // A Dress failure is only reported. The copy is still registered with whatever changes
            // Dress made before the exception.
            try { Dress(def.Name, go, it, mats); }
            catch (Exception e) { Report.Add($"items: {def.Name} dress failed: {e.Message}"); }
            // The dev-mode listing names each action with its trigger flags, plus the status type
            // and amount for status actions. It shows the result of Dress and AddAction.
            if (Plugin.DevMode)
                Plugin.Log.LogInfo($"item {def.Name}: " + string.Join(", ", go.GetComponents<ItemAction>().Select(a => $"{a.GetType().Name}[{(a.OnCastFinished ? "cast" : "")}{(a.OnConsumed ? "consumed" : "")}{(a.OnPressed ? "pressed" : "")}]{(a is Action_ModifyStatus sm ? $" {sm.statusType} {sm.changeAmount}" : "")}")));
            // Placed in the database only after dressing, so the stored template already has its
            // final components.
            db.itemLookup[def.Id] = it;
            Prefabs["0_Items/" + def.Name] = go;
            // Covers a DefaultPool that is already in place. A SakuraPool finds the same object
            // through Prefabs.
            if (PhotonNetwork.PrefabPool is DefaultPool pool) pool.ResourceCache["0_Items/" + def.Name] = go;
            Localize(def);
            // Added last, so Registered never lists an item whose database, pool or localization
            // entries were skipped.
            Registered[def.Name] = it;
        }
        // The Dango template gets DangoGrill only when both Dango and YakiDango were registered.
        if (Registered.TryGetValue(Dango, out var dango) && Registered.ContainsKey(YakiDango))
            dango.gameObject.AddComponent<DangoGrill>();
        Report.Add($"items: {Registered.Count} registered ({string.Join(", ", Registered.Keys)})");
    }

    /// <summary>Makes our templates instantiable through whatever Photon prefab
    /// pool is in place: a DefaultPool gets them in its cache, any other pool is
    /// wrapped by one that knows them.</summary>
    public static void EnsurePool()
    {
        // May be null when no pool has been set. SakuraPool then falls back to a fresh DefaultPool
        // for ids it does not know.
        var cur = PhotonNetwork.PrefabPool;
        if (cur is DefaultPool cache)
        {
            // Assignments overwrite existing entries, so repeat calls leave the cache unchanged.
            foreach (var kv in Prefabs) cache.ResourceCache[kv.Key] = kv.Value;
            return;
        }
        // Already wrapped, so a second wrapper is not stacked on top.
        if (cur is SakuraPool) return;
        PhotonNetwork.PrefabPool = new SakuraPool(cur);
        Report.Add($"items: Photon prefab pool {cur?.GetType().FullName ?? "none"} wrapped for our items");
    }

    /// <summary>
    /// Every string defaults to "" and Id to 0, so entries that set all fields never carry a null.
    /// </summary>
    private sealed class Def
    {
        public string Name = "";
        public string Base = "";
        public string Key = "";
        public string En = "";
        public string De = "";
        public string Icon = "";
        public ushort Id;
    }

    /// <summary>
    /// Serves the ids in Prefabs itself and passes every other id, and every object it did not
    /// create, to the wrapped pool.
    /// </summary>
    private sealed class SakuraPool : IPunPrefabPool
    {
        private readonly IPunPrefabPool _inner;
        /// <summary>
        /// Instance ids of the copies this pool handed out. Destroy uses them to tell its own
        /// copies from the inner pool's objects.
        /// </summary>
        private readonly HashSet<int> _ours = new();

        public SakuraPool(IPunPrefabPool inner) => _inner = inner;

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            // A missing key, or an entry whose template has been destroyed, goes to the inner
            // pool. With no inner pool, a new DefaultPool is used.
            if (!Prefabs.TryGetValue(prefabId, out var go) || go == null)
                return _inner != null ? _inner.Instantiate(prefabId, position, rotation)
                    : new DefaultPool().Instantiate(prefabId, position, rotation);
            // The copy is handed out inactive, as PUN's own DefaultPool does:
            // PUN sets up its views before switching it on.
            var wasActive = go.activeSelf;
            // Turning the template off makes Instantiate produce an inactive copy. It is turned
            // back on right after, so the template's own flag and later copies stay as they were.
            if (wasActive) go.SetActive(false);
            var copy = UnityEngine.Object.Instantiate(go, position, rotation);
            if (wasActive) go.SetActive(true);
            // Recorded so that Destroy sends this copy to Unity's Destroy and not to the inner
            // pool.
            _ours.Add(copy.GetInstanceID());
            return copy;
        }

        public void Destroy(GameObject gameObject)
        {
            // Copies made here are destroyed in place; anything else goes to the
            // pool underneath, or to the engine when there is none.
            if (gameObject != null && _ours.Remove(gameObject.GetInstanceID())) UnityEngine.Object.Destroy(gameObject);
            else if (_inner != null) _inner.Destroy(gameObject);
            else UnityEngine.Object.Destroy(gameObject);
        }
    }

    private static void Localize(Def def)
    {
        // Builds one entry per Language value. Indexing by the German value assumes the enum
        // values run from 0 to count - 1.
        var count = Enum.GetValues(typeof(LocalizedText.Language)).Length;
        // Every language shows the English name except German, which is replaced next.
        var texts = Enumerable.Repeat(def.En, count).ToList();
        texts[(int)LocalizedText.Language.German] = def.De;
        LocalizedText.mainTable["NAME_" + def.Key] = texts;
    }

    private static void Hide(Transform? t)
    {
        // A missing child does nothing, so Dress can pass Find results straight in.
        if (t == null) return;
        // Includes inactive children, so hidden parts of the base model are removed as well.
        foreach (var r in t.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;   // effects, like the lantern's glow
            var mf = r.GetComponent<MeshFilter>();
            // DestroyImmediate removes the components at once. Later lookups in the same pass,
            // including Register's dev-mode listing, no longer see them.
            UnityEngine.Object.DestroyImmediate(r);
            if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
        }
    }

    /// <summary>
    /// Replaces target's mesh with a model baked into target's local space. The inverse local
    /// rotation and the division by localScale make the model appear at `scale` in the parent's
    /// space, whatever target's transform is.
    /// </summary>
    private static void Swap(Transform? target, string model, MaterialLibrary mats, float scale)
    {
        var mf = target != null ? target.GetComponent<MeshFilter>() : null;
        var mr = target != null ? target.GetComponent<MeshRenderer>() : null;
        var src = SsmModel.Get(model);
        // Any missing piece is reported and target keeps its original mesh and materials.
        if (mf == null || mr == null || src == null || src.Lods.Count == 0)
        { Report.Add($"items: swap {model} failed"); return; }
        var source = src.Lods[0].Mesh; var rot = Quaternion.Inverse(target!.localRotation);
        var scaleV = target.localScale;
        // Works on a copy, so the shared source mesh stays untouched for other users of SsmModel.
        var mesh = UnityEngine.Object.Instantiate(source); mesh.name = source.name + "_item";
        var v = source.vertices; var n = source.normals;
        for (var i = 0; i < v.Length; i++)
        {
            var p = rot * (v[i] * scale);
            // Example: with localScale (2,2,2) and scale 1.45, a vertex at x = 1 becomes 1.45 and
            // then 0.725 locally, which the transform scales back to 1.45.
            v[i] = new Vector3(p.x / scaleV.x, p.y / scaleV.y, p.z / scaleV.z);
            // The length check covers source meshes that have fewer normals than vertices, or
            // none.
            if (i < n.Length) n[i] = rot * n[i];
        }
        mesh.vertices = v; mesh.normals = n;
        // Bounds and tangents are rebuilt because every vertex has moved.
        mesh.RecalculateBounds(); mesh.RecalculateTangents();
        mf.sharedMesh = mesh;
        // Materials are resolved per submesh slot of LOD 0, in slot order.
        mr.sharedMaterials = src.Lods[0].Slots.Select(mats.Get).ToArray();
    }

    /// <summary>
    /// Searches the whole subtree, including root itself and inactive objects, and returns the
    /// first name match in GetComponentsInChildren order, or null.
    /// </summary>
    private static Transform? Find(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>A child with its own mesh, placed in the item's local space.</summary>
    private static GameObject? Model(Transform parent, string model, MaterialLibrary mats, Vector3 offset,
                                     Quaternion rot, float scale)
    {
        var src = SsmModel.Get(model);
        if (src == null || src.Lods.Count == 0) { Report.Add($"items: model {model} missing"); return null; }
        // Takes the parent's layer so the new model renders and culls like the item it belongs to.
        var go = new GameObject("sakura_" + model) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        var ps = parent.lossyScale;
        // The offset is divided by the parent's lossyScale, so it is measured in world-size units
        // along the parent's axes.
        go.transform.localPosition = new Vector3(offset.x / ps.x, offset.y / ps.y, offset.z / ps.z);
        go.transform.localRotation = rot;
        // Example: with a parent lossyScale of 0.5, a scale of 2.3 becomes a localScale of 4.6,
        // which renders at 2.3.
        go.transform.localScale = new Vector3(scale / ps.x, scale / ps.y, scale / ps.z);
        var lod = src.Lods[0];
        // The mesh is shared, not copied, so every item using this model points at the same mesh.
        go.AddComponent<MeshFilter>().sharedMesh = lod.Mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = lod.Slots.Select(mats.Get).ToArray();
        return go;
    }

    /// <summary>
    /// Each case hides the base item's visuals by child name, adds the embedded model, and then
    /// retunes, removes or adds actions. Child names must match the base prefab's hierarchy, or
    /// Hide skips them and Swap reports a failure.
    /// </summary>
    private static void Dress(string name, GameObject go, Item it, MaterialLibrary mats)
    {
        var root = go.transform;
        switch (name)
        {
            case Wagasa:
            {
                // Closed on the ground, the open shade in the hand (the lantern trick).
                var open = Find(root, "Parasol Open"); var closed = Find(root, "Parasol Closed");
                // Both halves get the same scale, so the closed and open shapes stay in
                // proportion.
                Swap(open, "wagasa_open", mats, 1.45f);
                Swap(closed, "wagasa_closed", mats, 1.45f);
                Hide(Find(root, "Parasol.001"));
                go.AddComponent<WagasaWear>();
                // Clearing hideFuel lets the UI show the item's fuel.
                it.UIData.hideFuel = false;
                break;
            }
            case Hotaru:
            {
                // The faerie lantern's frame and glass make way for the jar model.
                var cage = Find(root, "FaerieLantern");
                Hide(Find(cage, "Lantern")); Hide(Find(cage, "Glass"));
                var flame = Find(cage, "test-vfx-fire (2)");   // its sharp light
                if (flame != null)
                    foreach (var r in flame.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = false;
                // Placed in the cage's own space at zero offset, so it sits where the removed
                // frame was.
                Model(cage, "firefly_jar", mats, Vector3.zero, Quaternion.identity, 1.5f);
                var l = go.GetComponent<Lantern>();
                if (l != null)
                {
                    // 240 fuel against the Hikari-goke jar's 75 makes this the longer-lasting
                    // light.
                    l.startingFuel = 240f; l.lightIntensity = 3f;
                    if (l.lanternLight != null)
                    {
                        l.lanternLight.color = new Color(1f, 0.90f, 0.55f);
                        // The light reaches 70% of the base lantern's range.
                        l.lanternLight.range *= 0.7f;
                    }
                }
                // The glow particles take a warm, dimmer tint.
                var glow = Find(cage, "FakeLight");
                if (glow != null)
                    foreach (var p in glow.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var m = p.main; var c = m.startColor.color;
                        // Only the alpha comes from the original colour, at 60% of it. The hue is
                        // replaced entirely.
                        m.startColor = new Color(1f, 0.86f, 0.45f, c.a * 0.6f);
                    }
                // No status field around the cage.
                foreach (var f in go.GetComponentsInChildren<StatusField>(true))
                    UnityEngine.Object.DestroyImmediate(f);
                break;
            }
            case Dango:
            {
                // The granola bar is hidden and the skewer is modelled in its place.
                Hide(Find(root, "GranolaBar"));
                Model(root, "dango_skewer", mats, new Vector3(0f, -0.1f, 0.06f),
                    Quaternion.Euler(-35f, 0f, 0f), 2.3f);
                foreach (var e in go.GetComponents<Action_RestoreHunger>())
                    e.restorationAmount = 0.25f;
                foreach (var e in go.GetComponents<Action_GiveExtraStamina>())
                    e.amount = 0.3f;
                break;
            }
            case YakiDango:
            {
                Hide(Find(root, "GranolaBar"));
                Model(root, "dango_yaki", mats, new Vector3(0f, -0.1f, 0.06f),
                    Quaternion.Euler(-35f, 0f, 0f), 2.3f);
                // More than the plain dango.
                foreach (var e in go.GetComponents<Action_RestoreHunger>())
                    e.restorationAmount = 0.4f;
                foreach (var e in go.GetComponents<Action_GiveExtraStamina>())
                    e.amount = 0.45f;
                break;
            }
            case Matcha:
            {
                Hide(Find(root, "EnergyDrink"));
                Model(root, "matcha_bowl", mats, new Vector3(0f, -0.05f, 0.04f), Quaternion.identity, 1.7f);
                // The drink's afflictions and spawns go; only the drowsiness it
                // clears stays, plus a little extra stamina.
                foreach (var e in go.GetComponents<Action_ApplyAffliction>())
                    UnityEngine.Object.DestroyImmediate(e);
                foreach (var e in go.GetComponents<Action_Spawn>())
                    UnityEngine.Object.DestroyImmediate(e);
                foreach (var e in go.GetComponents<Action_ModifyStatus>())
                    if (e.statusType != CharacterAfflictions.STATUSTYPE.Drowsy)
                        UnityEngine.Object.DestroyImmediate(e);
                // Added after the removals, so its trigger follows the actions that survive, the
                // kept drowsiness action among them.
                AddAction<Action_GiveExtraStamina>(go).amount = 0.15f;
                break;
            }
            case Onigiri:
            {
                Hide(Find(root, "GranolaBar"));
                Model(root, "onigiri", mats, new Vector3(0f, -0.08f, 0.06f),
                    Quaternion.Euler(-20f, 180f, 0f), 2f);
                foreach (var e in go.GetComponents<Action_RestoreHunger>())
                    e.restorationAmount = 0.3f;
                foreach (var e in go.GetComponents<Action_GiveExtraStamina>())
                    e.amount = 0.05f;
                break;
            }
            case Taiyaki:
            {
                Hide(Find(root, "GranolaBar"));
                Model(root, "taiyaki", mats, new Vector3(0f, -0.06f, 0.06f),
                    Quaternion.Euler(-75f, 0f, 0f), 1.6f);
                foreach (var e in go.GetComponents<Action_RestoreHunger>())
                    e.restorationAmount = 0.15f;
                foreach (var e in go.GetComponents<Action_GiveExtraStamina>())
                    e.amount = 0.2f;
                // warms you up a little
                var burst = AddAction<Action_ModifyStatus>(go);
                burst.statusType = CharacterAfflictions.STATUSTYPE.Cold;
                // A negative amount reduces the Cold status by 0.15.
                burst.changeAmount = -0.15f;
                break;
            }
            case SakuraMochi:
            {
                Hide(Find(root, "GranolaBar"));
                Model(root, "sakura_mochi", mats, new Vector3(0f, -0.06f, 0.06f),
                    Quaternion.Euler(-15f, 180f, 0f), 2.4f);
                foreach (var e in go.GetComponents<Action_RestoreHunger>())
                    e.restorationAmount = 0.1f;
                foreach (var e in go.GetComponents<Action_GiveExtraStamina>())
                    e.amount = 0.15f;
                var ward = AddAction<Action_ModifyStatus>(go);
                ward.statusType = CharacterAfflictions.STATUSTYPE.Drowsy;
                // A negative amount reduces the Drowsy status by 0.15.
                ward.changeAmount = -0.15f;
                break;
            }
            case Waraji:
            {
                Hide(Find(root, "Medallion_Turtle"));
                var glow = Find(root, "AmuletGlow");
                if (glow != null) UnityEngine.Object.DestroyImmediate(glow.gameObject);
                Model(root, "waraji", mats, new Vector3(0f, -0.12f, 0.12f),
                    Quaternion.Euler(-50f, 180f, 0f), 0.9f);
                // The amulet's gem and base components are removed, leaving the copy with no
                // interaction of its own.
                var gem = go.GetComponents<Action_StrangeGem>();
                for (var i = 0; i < gem.Length; i++) UnityEngine.Object.DestroyImmediate(gem[i]);
                var healing = go.GetComponents<Peak.Action_HealingGem>();
                for (var i = 0; i < healing.Length; i++) UnityEngine.Object.DestroyImmediate(healing[i]);
                var amulet = go.GetComponents<Peak.AmuletBase>();
                for (var i = 0; i < amulet.Length; i++) UnityEngine.Object.DestroyImmediate(amulet[i]);
                it.UIData.hasMainInteract = false;
                it.UIData.hasSecondInteract = false;
                it.canUseOnFriend = false;
                // Setting the tags to 0 clears every tag the base amulet carried.
                it.itemTags = (Item.ItemTags)0;
                it.UIData.hideFuel = false;
                break;
            }
            case Kokeshi:
            {
                Hide(Find(root, "SunscreenBottle"));
                foreach (var e in go.GetComponents<Action_Spawn>())
                    UnityEngine.Object.DestroyImmediate(e);
                Model(root, "kokeshi", mats, new Vector3(0f, -0.13f, 0.06f),
                    Quaternion.Euler(-10f, 180f, 0f), 1.1f);
                // One use. UsesFix is added alongside the place action.
                it.totalUses = 1;
                it.UIData.mainInteractPrompt = "place";
                AddAction<KokeshiPlace>(go);
                go.AddComponent<UsesFix>();
                break;
            }
            case Resin:
            {
                Hide(Find(root, "SunscreenBottle"));
                foreach (var e in go.GetComponents<Action_Spawn>())
                    UnityEngine.Object.DestroyImmediate(e);
                Model(root, "sakura_resin", mats, new Vector3(0f, -0.07f, 0.06f),
                    Quaternion.Euler(-30f, 180f, 0f), 1.3f);
                // Two uses, with the same UsesFix pairing as Kokeshi.
                it.totalUses = 2;
                it.UIData.mainInteractPrompt = "use";
                AddAction<ResinApply>(go);
                go.AddComponent<UsesFix>();
                break;
            }
            case Tsukiyotake:
            {
                // Everything but the hand goes; the mushroom model takes its place.
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.gameObject.name != "Hand")
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        UnityEngine.Object.DestroyImmediate(r);
                        if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
                    }
                Model(root, "tsukiyotake", mats, new Vector3(0f, -0.06f, 0.06f),
                    Quaternion.Euler(-20f, 180f, 0f), 1.5f);
                foreach (var e in go.GetComponents<Action_RestoreHunger>())
                    e.restorationAmount = 0.1f;
                // Poison after 6 s, 0.025 a second for 14 s.
                foreach (var e in go.GetComponents<Action_InflictPoison>())
                {
                    e.inflictionTime = 14f;
                    e.poisonPerSecond = 0.025f;
                    e.delay = 6f;
                }
                // MoonGlow goes on the item root, not on the new model.
                go.AddComponent<MoonGlow>();
                break;
            }
            case KamiShizuku:
            {
                Hide(Find(root, "EnergyDrink"));
                Model(root, "kami_shizuku", mats, new Vector3(0f, -0.1f, 0.05f),
                    Quaternion.Euler(-10f, 180f, 0f), 1.5f);
                foreach (var e in go.GetComponents<Action_ApplyAffliction>())
                    UnityEngine.Object.DestroyImmediate(e);
                foreach (var e in go.GetComponents<Action_Spawn>())
                    UnityEngine.Object.DestroyImmediate(e);
                foreach (var e in go.GetComponents<Action_ModifyStatus>())
                    UnityEngine.Object.DestroyImmediate(e);
                foreach (var e in go.GetComponents<Action_GiveExtraStamina>())
                    UnityEngine.Object.DestroyImmediate(e);
                // The drink's own effects go; KamiDrink does the rest.
                AddAction<KamiDrink>(go);
                break;
            }
            case BruceTheMeanie:
            {
                Hide(Find(root, "GranolaBar"));
                Model(root, "bruce_meanie", mats, new Vector3(0f, -0.08f, 0.06f),
                    Quaternion.Euler(-10f, 180f, 0f), 1.5f);
                foreach (var e in go.GetComponents<Action_RestoreHunger>())
                    e.restorationAmount = 0.1f;
                // No extra stamina.
                foreach (var e in go.GetComponents<Action_GiveExtraStamina>())
                    e.amount = 0f;
                AddAction<BruceMeanie>(go);
                // The stink aura rides along with the model.
                var aura = new GameObject("stink_aura");
                aura.transform.SetParent(root, false);
                aura.transform.localPosition = new Vector3(0f, 0.12f, 0.06f);
                // The aura is a child of the item root, so it moves with the item.
                aura.AddComponent<StinkAura>().Size = 0.32f;
                break;
            }
            case Sakuranbo:
            {
                Hide(Find(root, "GranolaBar"));
                Model(root, "sakuranbo", mats, new Vector3(0f, -0.07f, 0.06f),
                    Quaternion.Euler(-10f, 180f, 0f), 1.8f);
                foreach (var e in go.GetComponents<Action_RestoreHunger>())
                    e.restorationAmount = 0.12f;
                foreach (var e in go.GetComponents<Action_GiveExtraStamina>())
                    e.amount = 0.1f;
                break;
            }
            case Shiitake:
            {
                Hide(Find(root, "GranolaBar"));
                Model(root, "shiitake", mats, new Vector3(0f, -0.07f, 0.06f),
                    Quaternion.Euler(-20f, 180f, 0f), 1.5f);
                foreach (var e in go.GetComponents<Action_RestoreHunger>())
                    e.restorationAmount = 0.1f;
                foreach (var e in go.GetComponents<Action_GiveExtraStamina>())
                    e.amount = 0.05f;
                break;
            }
            case HikariGoke:
            {
                // Like the firefly cage, with a smaller, greener and shorter light.
                var cage = Find(root, "FaerieLantern");
                Hide(Find(cage, "Lantern"));
                Hide(Find(cage, "Glass"));
                var flame = Find(cage, "test-vfx-fire (2)");
                if (flame != null)
                    foreach (var r in flame.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = false;
                Model(cage, "hikarigoke_jar", mats, Vector3.zero, Quaternion.identity, 1.4f);   // firefly jar 1.5
                var l = go.GetComponent<Lantern>();
                if (l != null)
                {
                    // Less fuel and a dimmer intensity than the firefly cage.
                    l.startingFuel = 75f; l.lightIntensity = 2f;
                    if (l.lanternLight != null)
                    {
                        l.lanternLight.color = new Color(0.72f, 1f, 0.42f);
                        // The light reaches 55% of the base range.
                        l.lanternLight.range *= 0.55f;
                    }
                }
                var glow = Find(cage, "FakeLight");
                if (glow != null)
                    foreach (var p in glow.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var m = p.main; var c = m.startColor.color;
                        // Alpha is cut to 45% of the original, dimmer than the firefly cage's 60%.
                        m.startColor = new Color(0.7f, 1f, 0.45f, c.a * 0.45f);
                    }
                foreach (var f in go.GetComponentsInChildren<StatusField>(true))
                    UnityEngine.Object.DestroyImmediate(f);
                break;
            }
            case Omamori:
            {
                Hide(Find(root, "Medallion_Turtle"));
                var glow = Find(root, "AmuletGlow");
                if (glow != null) UnityEngine.Object.DestroyImmediate(glow.gameObject);
                Model(root, "omamori", mats, new Vector3(0f, -0.02f, 0.18f),
                    Quaternion.Euler(0f, 180f, 0f), 1.6f);
                foreach (var e in go.GetComponents<Action_StrangeGem>())
                    UnityEngine.Object.DestroyImmediate(e);
                foreach (var e in go.GetComponents<Peak.Action_HealingGem>())
                    UnityEngine.Object.DestroyImmediate(e);
                foreach (var e in go.GetComponents<Peak.AmuletBase>())
                    UnityEngine.Object.DestroyImmediate(e);
                it.UIData.hasMainInteract = false;
                it.UIData.hasSecondInteract = false;
                it.canUseOnFriend = false;
                it.itemTags = (Item.ItemTags)0;
                break;
            }
            case NekoPlush:
            {
                // Same stripping as Tsukiyotake: everything but "Hand" loses its mesh.
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.gameObject.name != "Hand")
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        UnityEngine.Object.DestroyImmediate(r);
                        if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
                    }
                // The bugle's magic and its mass affliction go; playing it meows.
                foreach (var e in go.GetComponents<Action_ApplyMassAffliction>())
                    UnityEngine.Object.DestroyImmediate(e);
                foreach (var e in go.GetComponents<MagicBugle>())
                    UnityEngine.Object.DestroyImmediate(e);
                var sfx = go.GetComponent<BugleSFX>();
                if (sfx != null)
                {
                    // The reference to the removed MagicBugle is cleared.
                    sfx.magicBugle = null;
                    // The meow clips replace the bugle sounds only when at least one was loaded.
                    // Otherwise the bugle clips stay.
                    if (SanctuaryAudio.Meows != null && SanctuaryAudio.Meows.Length > 0) sfx.bugle = SanctuaryAudio.Meows;
                    sfx.pitchMin = 0.92f; sfx.pitchMax = 1.22f; sfx.pitchWobble = 0f;
                    sfx.volume = 0.2475f;
                    // With looping off, each play is a single clip, not a held note.
                    if (sfx.buglePlayer != null) sfx.buglePlayer.loop = false;
                    foreach (var ps in new[] { sfx.particle1, sfx.particle2 })
                    {
                        if (ps == null) continue;
                        var m = ps.main;
                        m.startColor = new Color(1f, 0.55f, 0.72f, 1f);
                    }
                }
                // Every particle renderer under the item is disabled, so none of its particles are
                // drawn.
                foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = false;
                var plush = Model(root, "neko_plush", mats, new Vector3(0f, -0.27f, 0.34f),
                    Quaternion.identity, 1.3f);
                // NekoSquish is added only when the plush model was created, because it needs that
                // transform.
                if (plush != null) go.AddComponent<NekoSquish>().Model = plush.transform;
                // The plush carries a weight of 1, against the Daruma's 5.
                it.carryWeight = 1;
                break;
            }
            case Daruma:
            {
                Hide(Find(root, "Bing Bong statue"));
                Model(root, "daruma", mats, new Vector3(0f, -0.32f, 0.22f),
                    Quaternion.Euler(0f, 180f, 0f), 1.15f);
                foreach (var e in go.GetComponents<BingBongShieldWhileHolding>())
                    UnityEngine.Object.DestroyImmediate(e);
                it.carryWeight = 5;   // a heavy statue
                break;
            }
        }
    }
}
