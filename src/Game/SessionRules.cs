using System;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// The settings marked Host in the config. Solo they are this machine's own; in a networked
    /// room the master client publishes his in the room's properties, and every player builds
    /// the island from those, so the roll and the map are the same for everyone.
    /// </summary>
    public sealed class SessionRules
    {
        /// <summary>The room property that carries the host's rules as one line.</summary>
        private const string RoomKey = "Sakura.rules";

        public bool Enabled;
        /// <summary>0 = none: every island gets its own mountain.</summary>
        public int Seed;
        public float Chance;
        /// <summary>1 = second biome, 2 = third biome, anything else = Auto.</summary>
        public int Position;
        public float Difficulty;
        public bool WindHazards;
        public bool BridgeHazards;
        public bool Offerings;

        /// <summary>In a networked room; offline every message is handled on this machine.</summary>
        public static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        /// <summary>This machine's host settings.</summary>
        public static SessionRules Local() => new SessionRules
        {
            Enabled = Plugin.Enabled.Value,
            Seed = Plugin.FixedSeed.Value,
            Chance = Plugin.SpawnChance.Value,
            // BiomePosition: Auto = 0, SecondBiome = 1, ThirdBiome = 2.
            Position = (int)Plugin.Position.Value,
            Difficulty = Plugin.Difficulty.Value,
            WindHazards = Plugin.WindHazards.Value,
            BridgeHazards = Plugin.BridgeHazards.Value,
            Offerings = Plugin.AdditionalLoot.Value,
        };

        /// <summary>One line, culture-free, that Parse reads back.</summary>
        public override string ToString() => FormattableString.Invariant(
            $"{Enabled};{Seed};{Chance:R};{Position};{Difficulty:R};{WindHazards};{BridgeHazards};{Offerings}");

        /// <summary>The rules from a ToString line; null when the line is missing or malformed.</summary>
        public static SessionRules Parse(string text)
        {
            var f = text?.Split(';');
            var r = new SessionRules();
            var inv = CultureInfo.InvariantCulture;
            if (f == null || f.Length != 8
                || !bool.TryParse(f[0], out r.Enabled)
                || !int.TryParse(f[1], NumberStyles.Integer, inv, out r.Seed)
                || !float.TryParse(f[2], NumberStyles.Float, inv, out r.Chance)
                || !int.TryParse(f[3], NumberStyles.Integer, inv, out r.Position)
                || !float.TryParse(f[4], NumberStyles.Float, inv, out r.Difficulty)
                || !bool.TryParse(f[5], out r.WindHazards)
                || !bool.TryParse(f[6], out r.BridgeHazards)
                || !bool.TryParse(f[7], out r.Offerings))
                return null;
            return r;
        }

        /// <summary>The master client puts his rules into the room's properties (only when they
        /// differ from what is there, so the room is not written on every check).</summary>
        public static void PublishIfHost()
        {
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            var line = Local().ToString();
            var room = PhotonNetwork.CurrentRoom;
            if ((room.CustomProperties[RoomKey] as string) != line)
                room.SetCustomProperties(new Hashtable { [RoomKey] = line });
        }

        /// <summary>The rules the host published in the room; null when there are none.</summary>
        public static SessionRules FromRoom() => Parse(PhotonNetwork.CurrentRoom?.CustomProperties[RoomKey] as string);

        /// <summary>The rules for this island: solo the local ones; in a room the published ones
        /// (the host falls back to his own). Null, with a reason, when a guest has none.</summary>
        public static SessionRules ForIsland(out string reason)
        {
            reason = null;
            if (!Online) return Local();
            var rules = FromRoom();
            if (rules == null && PhotonNetwork.IsMasterClient) return Local();
            if (rules == null)
                reason = "Sakura Sanctuary: the host published no sanctuary rules (no mod, or another version), so this island stays vanilla.";
            return rules;
        }
    }
}
