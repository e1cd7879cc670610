/*
 * Delivers stalker actions to the players they concern over one Photon event code, with a string
 * tag choosing the action and a float carrying its amount. Grabs, scares and lunges go only to the
 * target's owning client, or apply locally when the target is local, unowned or offline. Notices
 * and reprieves apply locally and then go to all other clients. OnEvent accepts only well-formed
 * payloads from the master client, and Apply acts on the local character, ignoring everything once
 * it is dead.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lightless.Stalker
{
	/// <summary>
	/// Host driven grabs, scares, reprieves, lunges and notice cues. Each is sent to the client that owns
	/// the target, or to everyone, and applied to the local character there. Only messages from the
	/// master client are accepted.
	/// </summary>
	internal static class StalkerGrab
	{
		private const byte EventCode = 174;
		private const string GrabTag = "Lightless.StalkerGrab";
		private const string ScareTag = "Lightless.StalkerScare";
		private const string ReprieveTag = "Lightless.StalkerReprieve";
		private const string NoticedTag = "Lightless.StalkerNoticed";
		private const string LungeTag = "Lightless.StalkerLunge";

		public static void Listen()
		{
			if (_listening)
			{
				return;
			}

			PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
			_listening = true;
		}

		public static void Restore()
		{
			if (_listening)
			{
				PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
				_listening = false;
			}
		}

		/// <summary>
		/// Tells everyone which survivor the stalker noticed; each client checks whether it was them.
		/// </summary>
		public static void SendNoticed(Character noticer)
		{
			// The view ID travels as a float because OnEvent reads only a float amount. Apply
			// rounds it back, which is exact for IDs up to 2^24.
			int view = ((MonoBehaviourPun)noticer).photonView != null ? ((MonoBehaviourPun)noticer).photonView.ViewID : -1;

			Apply(NoticedTag, view);

			if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom)
			{
				PhotonNetwork.RaiseEvent(EventCode, new object[] { NoticedTag, (float)view }, ToOthers, SendOptions.SendReliable);
			}
		}

		/// <summary>Tells the target that the stalker is lunging at them.</summary>
		public static void SendLunge(Character target)
		{
			SendTo(target, LungeTag, 0f);
		}

		/// <summary>
		/// Gives every survivor a reprieve from the hunt.
		/// </summary>
		public static void SendReprieve()
		{
			Apply(ReprieveTag, 0f);

			if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom)
			{
				PhotonNetwork.RaiseEvent(EventCode, new object[] { ReprieveTag, 0f }, ToOthers, SendOptions.SendReliable);
			}
		}

		public static void Send(Character target, float injury) => SendTo(target, GrabTag, injury);

		public static void SendScare(Character target, float fear) => SendTo(target, ScareTag, fear);

		/// <summary>
		/// Applies here when the target is local, has no owner to address, or the game is offline;
		/// otherwise only the owner's actor number receives the event.
		/// </summary>
		private static void SendTo(Character target, string tag, float amount)
		{
			Photon.Realtime.Player owner = ((MonoBehaviourPun)target).photonView != null ? ((MonoBehaviourPun)target).photonView.Owner : null;

			if (target.IsLocal || owner == null || PhotonNetwork.OfflineMode)
			{
				Apply(tag, amount);
				return;
			}

			RaiseEventOptions options = new RaiseEventOptions { TargetActors = new[] { owner.ActorNumber } };
			PhotonNetwork.RaiseEvent(EventCode, new object[] { tag, amount }, options, SendOptions.SendReliable);
		}

		private static void OnEvent(EventData data)
		{
			// Longer payloads are accepted; only a string tag and a float amount are required.
			// Unknown tags pass through and do nothing in Apply.
			if (data.Code != EventCode || data.CustomData is not object[] payload || payload.Length < 2 || payload[0] is not string tag || payload[1] is not float amount)
			{
				return;
			}

			Photon.Realtime.Player player = PhotonNetwork.CurrentRoom?.GetPlayer(data.Sender);

			if (player == null || !player.IsMasterClient)
			{
				return;
			}

			Apply(tag, amount);
		}

		private static void Apply(string tag, float amount)
		{
			Character character = Character.localCharacter;

			// A missing or dead local character ignores every action.
			if (character == null || character.data.dead)
			{
				return;
			}

			if (tag == GrabTag)
			{
				Lightless.Fear.FearDriver.ForcePanic(character);

				// Injury is clamped to 0 to 1; a zero amount still panics and resets the hunt.
				if (amount > 0f)
				{
					character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, Mathf.Clamp01(amount), false, true, true, false, false);
				}

				Hunt.ResetLocal();
				Plugin.Log.LogInfo("Stalker: grabbed you (injury " + amount.ToString("0.00") + "), hunt level reset.");
				return;
			}

			if (tag == ReprieveTag)
			{
				Hunt.Reprieve();
				return;
			}

			if (tag == LungeTag)
			{
				StalkerScare.Noticed(true);
				return;
			}

			if (tag == NoticedTag)
			{
				// Each client compares its own view ID, so only the noticed survivor gets
				// Noticed(true) and the others get false.
				StalkerScare.Noticed(character.photonView != null && character.photonView.ViewID == Mathf.RoundToInt(amount));
				return;
			}

			if (tag == ScareTag)
			{
				Lightless.Fear.FearDriver.Raise(Mathf.Clamp01(amount));
			}
		}

		private static readonly RaiseEventOptions ToOthers = new() { Receivers = ReceiverGroup.Others };
		private static bool _listening;
	}
}
