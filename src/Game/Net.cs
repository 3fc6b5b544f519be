/*
 * Runs custom messages over a single Photon event code. Each payload starts with a Msg byte that
 * picks the handler registered through On. ToHost and ToAll send reliably to the master client or
 * to every client, and when offline they call the handler directly in process. The EventReceived
 * hook is attached once, on the first call made while a networking client exists.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Our own Photon event channel: typed events sent to the host or to everyone,
    /// handled locally when not online.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// Every message shares this code; OnEvent ignores events with any other code.
        /// </summary>
        public const byte EventCode = 177;

        /// <summary>
        /// Element 0 of every payload, sent as a byte.
        /// </summary>
        public enum Msg : byte
        {
            Stepped = 1,
            Break = 2,
            Gust = 3,
            Sync = 4,
            Ring = 5,
            Storm = 6,
            Face = 7,
            Critter = 8,
            Carry = 9,
            Shared = 10,
            Branch = 11,
            Ghost = 12,
            Kokeshi = 13,
            Resin = 14,
            Cat = 15,
            Grotto = 16,
            Noppera = 17,
            Meanie = 18,
        }

        /// <summary>
        /// One handler per message; calling On again replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<Msg, Action<object[], int>> Handlers = new Dictionary<Msg, Action<object[], int>>();
        private static bool _hooked;

        public static void On(Msg m, Action<object[], int> handler)
        {
            Hook();
            Handlers[m] = handler;
        }

        private static void Hook()
        {
            // If no client exists yet, the hook is retried on later On, ToHost or ToAll calls.
            if (_hooked || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _hooked = true;
        }

        private static void OnEvent(EventData e)
        {
            // Only non-empty object arrays are dispatched.
            if (e.Code != EventCode || !(e.CustomData is object[] data) || data.Length == 0) return;
            try
            {
                // data[0] must be a boxed byte, or the cast throws; that and handler exceptions
                // are caught and logged.
                Msg m = (Msg)(byte)data[0];
                if (Handlers.TryGetValue(m, out Action<object[], int> h)) h(data, e.Sender);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"sanctuary event failed: {ex.Message}");
            }
        }

        /// <summary>Send to host (who validates) or, solo, handle directly.</summary>
        public static void ToHost(params object[] data)
        {
            Hook();
            // Offline or on the host, the handler runs immediately with the local actor number, or
            // 0 without a local player, and exceptions are not caught here.
            if (!SessionRules.Online || PhotonNetwork.IsMasterClient)
            {
                int from0 = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
                if (Handlers.TryGetValue((Msg)(byte)data[0], out Action<object[], int> h0)) h0(data, from0);
                return;
            }
            PhotonNetwork.RaiseEvent(EventCode, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        public static void ToAll(params object[] data)
        {
            Hook();
            if (!SessionRules.Online)
            {
                if (Handlers.TryGetValue((Msg)(byte)data[0], out Action<object[], int> h)) h(data, 0);
                return;
            }
            // ReceiverGroup.All includes the sender, so the local handler also runs, through
            // OnEvent.
            PhotonNetwork.RaiseEvent(EventCode, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }
    }
}
