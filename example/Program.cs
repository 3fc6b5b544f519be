// The example: plays the host's part on the stand-ins, and no more. It sets up a game folder with
// BepInEx/config, installs the engine and the host-game stand-in, loads the plug-in through the stand-in
// loader (and True Final Ascent when asked), opens the main menu and, as the player would, goes through
// the airport to island Level_N (unless the dev file names an AutoTest mode: then the plug-in drives the
// menu itself). It runs frames for the given game time, presses keys, walks (or is put where a climb
// would take it), interacts, uses the held item, lets other players into the room and starts a
// final-ascent run at the given times, then prints the lines that OnGUI showed. The log goes to the console through the loader's log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using SakuraSanctuary.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

var inv = CultureInfo.InvariantCulture;
string game = null, dev = null;
int level = 1;
float seconds = 30f;
bool tfa = false, realtime = false, levelGiven = false;
var airport = new List<Action>();                                 // done in the airport, before the island
var hosts = new List<Photon.Realtime.Player>();                   // who takes over as master there
var events = new List<(float At, string What, Action Act)>();     // times count from the island's load
List<Vector3> route = null;
int routeNext = 0;
Vector3 lastPos = Vector3.zero;
float stuckCheck = 0f;

void At(float at, string what, Action act) => events.Add((at, what, act));
for (int i = 0; i < args.Length; i++)
{
    // "--name@T" or "--name VALUE@T": the time after the last '@'.
    string arg = args[i], name = arg;
    float? at = null;
    string Value()
    {
        if (i + 1 >= args.Length) throw new ArgumentException(name + " needs a value");
        var v = args[++i];
        int k = v.LastIndexOf('@');
        if (k >= 0) { at = float.Parse(v.Substring(k + 1), inv); v = v.Substring(0, k); }
        return v;
    }
    int a = arg.IndexOf('@');
    if (a > 0) { name = arg.Substring(0, a); at = float.Parse(arg.Substring(a + 1), inv); }
    switch (name)
    {
        case "--game": game = Value(); break;
        case "--level": level = int.Parse(Value(), inv); levelGiven = true; break;
        case "--seconds": seconds = float.Parse(Value(), inv); break;
        case "--tfa": tfa = true; break;
        case "--realtime": realtime = true; break;
        case "--dev": dev = Value(); break;
        case "--key":
        {
            var key = Enum.Parse<Key>(Value(), true);
            At(at ?? 0f, "key " + key, () => Keyboard.current.Tap(key));
            break;
        }
        case "--walk":
        case "--warp":
        {
            var p = Value().Split(',').Select(s => float.Parse(s, inv)).ToArray();
            var target = new Vector3(p[0], p[1], p[2]);
            bool warp = name == "--warp";
            At(at ?? 0f, name.Substring(2) + " to " + target, () =>
            {
                route = null;
                if (warp) Character.localCharacter?.WarpPlayerRPC(target, false);
                else Character.localCharacter?.WalkTo(target);
            });
            break;
        }
        case "--walk-route":
            At(at ?? 0f, "walk the route", () =>
            {
                var s = SanctuaryRuntime.Current;
                if (s?.Layout == null || s.Frame == null) { Console.WriteLine("[example] no sanctuary route"); return; }
                route = s.Layout.RoutePath.Select(s.Frame.ToWorld).ToList();
                routeNext = 0;
                stuckCheck = 0f;
                Character.localCharacter?.WalkTo(route[0]);
                Console.WriteLine($"[example] route of {route.Count} points from {route.FirstOrDefault()}");
            });
            break;
        case "--interact":
        {
            var text = Value();
            At(at ?? 0f, "interact " + text, () => Console.WriteLine("[example] interact: " + Character.localCharacter?.InteractNearest(text)));
            break;
        }
        case "--use": At(at ?? 0f, "use", () => Console.WriteLine("[example] use held item: " + Character.localCharacter?.UseHeldItem())); break;
        case "--final-ascent":
            if (at == null) airport.Add(TrueFinalAscent.Api.TfaBiomes.StartFinalAscentRun);
            else At(at.Value, "final ascent", TrueFinalAscent.Api.TfaBiomes.StartFinalAscentRun);
            break;
        case "--player":
        {
            var v = Value();
            if (at == null) airport.Add(() => Join(v, false));
            else At(at.Value, "player " + v, () => Join(v, true));
            break;
        }
        default: throw new ArgumentException("unknown option " + arg);
    }
}

// "Name[:notag][:host]": another player, with the plug-in's version tag unless notag; host makes him master
// (in the airport only after a while there, so that the local host has published the room's rules first).
void Join(string spec, bool now)
{
    var parts = spec.Split(':');
    var props = new Hashtable();
    if (!parts.Contains("notag")) props[Handshake.PlayerKey] = Handshake.LocalTag;
    var p = PhotonNetwork.AddPlayer(parts[0], props);
    if (parts.Contains("host") && now) PhotonNetwork.SetMasterClient(p);
    else if (parts.Contains("host")) hosts.Add(p);
    Console.WriteLine($"[example] {parts[0]} joins ({(props.Count > 0 ? "tagged" : "no tag")}{(parts.Contains("host") ? ", host" : "")})");
}

static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

// The game folder and its settings.
game = Path.GetFullPath(game ?? Path.Combine(Path.GetTempPath(), "sakura-game-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
var config = Path.Combine(game, "BepInEx", "config");
Directory.CreateDirectory(config);
if (dev != null)
{
    // The dev file (all in its [Dev] section): created if missing; AutoTest names the mode ("hotkeys" = ""
    // = the dev tools only), and Level the island of the AutoTest when --level is given.
    var devFile = Path.Combine(config, "SakuraSanctuary.Dev.cfg");
    var set = new List<string> { "[Dev]", "AutoTest = " + (dev == "hotkeys" ? "" : dev) };
    if (levelGiven) set.Add("Level = " + level);
    var kept = File.Exists(devFile) ? File.ReadAllLines(devFile) : new string[0];
    File.WriteAllLines(devFile, set.Concat(kept.Where(l => l.Trim() != "[Dev]" && !set.Any(n => n.Contains(" = ")
        && l.Split('=')[0].Trim() == n.Split('=')[0].Trim()))));
}
Console.WriteLine("[example] game folder " + game);

// The engine, the game (its player named as the platform would), the loader with the plug-ins.
EngineLoop.GameFolder = game;
if (string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.NickName)) PhotonNetwork.LocalPlayer.NickName = "Scout";
GameStandIn.Install();
var plugins = new List<Type> { typeof(SakuraSanctuary.Plugin) };
if (tfa) plugins.Add(typeof(TrueFinalAscent.TfaPlugin));
BepInEx.Bootstrap.Chainloader.Start(game, plugins.ToArray());

// The main menu, the game's title scene.
SceneManager.LoadScene("Title");
EngineLoop.Step();
bool autoTest = UnityEngine.Object.FindFirstObjectByType<SakuraSanctuary.Dev.AutoDriver>() != null;
if (!autoTest)
{
    // Play solo: the airport, where the other players join (and a final-ascent run is chosen); then the
    // check-in kiosk sends everyone to the island.
    UnityEngine.Object.FindFirstObjectByType<MainMenu>().PlaySoloClicked();
    EngineLoop.Step();
    foreach (var act in airport) act();
    EngineLoop.Run(4f);
    foreach (var p in hosts) PhotonNetwork.SetMasterClient(p);
    if (hosts.Count > 0) EngineLoop.Run(1f);
    var kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
    kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, "Level_" + level, 0, RunSettings.GetSerializedRunSettings());
    Console.WriteLine($"[example] island {SceneManager.GetActiveScene().name}, sanctuary active: {SanctuaryRuntime.Active}");
}
else Console.WriteLine("[example] the dev AutoTest drives the run");

// The frames, and the player's doings at their times.
float start = Time.time;
var clock = System.Diagnostics.Stopwatch.StartNew();
var due = events.OrderBy(e => e.At).ToList();
while (Time.time - start < seconds && !EngineLoop.QuitRequested)
{
    float now = Time.time - start;
    while (due.Count > 0 && due[0].At <= now)
    {
        Console.WriteLine($"[example] {now,6:F1}s {due[0].What}");
        due[0].Act();
        due.RemoveAt(0);
    }
    var me = Character.localCharacter;
    if (route != null && me != null && Vector3.Distance(Flat(route[routeNext]), Flat(me.transform.position)) < 1f)
    {
        if (++routeNext < route.Count) me.WalkTo(route[routeNext]);
        else { Console.WriteLine($"[example] {now,6:F1}s route walked"); route = null; }
    }
    if (route != null && me != null && now >= stuckCheck)
    {
        // Blocked (by a campfire, a wall): a step aside, as a player would, then on.
        if (Vector3.Distance(Flat(me.transform.position), Flat(lastPos)) < 0.3f)
        {
            var dir = Flat(route[routeNext] - me.transform.position).normalized;
            route.Insert(routeNext, me.transform.position + Vector3.Cross(Vector3.up, dir) * 1.5f);
            me.WalkTo(route[routeNext]);
        }
        lastPos = me.transform.position;
        stuckCheck = now + 1f;
    }
    EngineLoop.Step();
    // Paced to the wall clock, as the game's frames are, so that work on other threads keeps up.
    double ahead = Time.time - start - clock.Elapsed.TotalSeconds;
    if (realtime && ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
Console.WriteLine($"[example] {Time.time - start:F1}s of game time run in {clock.Elapsed.TotalSeconds:F1}s{(EngineLoop.QuitRequested ? " (the game quit)" : "")}; " +
                  $"character at {Character.localCharacter?.transform.position}, holding {Character.localCharacter?.data.currentItem?.name ?? "nothing"}");
var fog = UnityEngine.Object.FindFirstObjectByType<OrbFogHandler>();
if (MapHandler.ExistsAndInitialized) Console.WriteLine($"[example] segment {MapHandler.CurrentSegmentNumber}, fog speed {fog?.speed}");
Console.WriteLine("[example] shown by OnGUI:");
foreach (var line in GUI.Shown.SelectMany(t => t.Split('\n')).Distinct()) Console.WriteLine("  " + line);
