// Stand-in for Photon PUN, Realtime and ExitGames (Photon's servers are not rebuilt): the host's
// part sets the room state, reads the events raised and hands received events to the callbacks.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<object> callbackTargets = new List<object>();
        public static bool InRoom { get; set; }
        public static bool OfflineMode { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Player MasterClient { get; set; }
        public static Room CurrentRoom { get; set; }

        /// <summary>
        /// Every event raised, in order, with its options.
        /// </summary>
        public static readonly List<SentEvent> SentEvents = new List<SentEvent>();

        /// <summary>
        /// Server time in ms on the stand-in clock.
        /// </summary>
        public static int ServerTimestamp { get { return (int)(Time.realtimeSinceStartupAsDouble * 1000d); } }

        public static void AddCallbackTarget(object target) { if (!callbackTargets.Contains(target)) callbackTargets.Add(target); }
        public static void RemoveCallbackTarget(object target) { callbackTargets.Remove(target); }

        /// <summary>
        /// This only records the event: nothing is sent anywhere. Unlike PUN, an event for
        /// ReceiverGroup.All is also not delivered back to this client's own callbacks.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            SentEvents.Add(new SentEvent { Code = eventCode, Content = eventContent, Options = raiseEventOptions, SendOptions = sendOptions });
            return true;
        }

        /// <summary>
        /// Hands an event received from the room to every IOnEventCallback target.
        /// </summary>
        public static void Receive(EventData photonEvent)
        {
            foreach (IOnEventCallback target in callbackTargets.OfType<IOnEventCallback>().ToArray()) target.OnEvent(photonEvent);
        }
    }

    public sealed class SentEvent
    {
        public byte Code;
        public object Content;
        public RaiseEventOptions Options;
        public SendOptions SendOptions;
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly List<PhotonView> views = new List<PhotonView>();
        public int ViewID;

        private void Awake() { views.Add(this); }
        private void OnDestroy() { views.Remove(this); }

        public static PhotonView Find(int viewID) { return views.FirstOrDefault(view => view != null && view.ViewID == viewID); }
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public sealed class Player
    {
        public int ActorNumber { get; }
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    public sealed class Room
    {
        public string Name { get; }
        public Room(string name) { Name = name; }
    }
}

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
