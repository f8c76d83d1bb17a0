/*
 * Decides whether queued data may be sent: a ping sets the active override, and IsActive then
 * applies the network state, allowing limited networks only once per 24 hours based on a
 * last-communication time persisted to a cache file.
 */
using System;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	class NetworkAvailability
	{
		public FuzzyNetworkState NetworkState;
		int lastCommunicationTime;
		readonly CachedString lastCommunicationTimeCache;
		bool isActiveOverride;

		public bool ForceCommunication {
			get;
			set;
		}

		public int LastCommunicationTime {
			get {
				return lastCommunicationTime;
			} set {
				lastCommunicationTime = value;
				lastCommunicationTimeCache.Update (value.ToString ());
			}
		}
		
		private readonly IWebPoster clientPoster;

		public NetworkAvailability (IWebPoster clientPoster)
		{
			ForceCommunication = false;
			this.clientPoster = clientPoster;

			IsActive = true;
			NetworkState = FuzzyNetworkState.Unlimited;

			lastCommunicationTimeCache = new CachedString (Resources.StoredLastCommunicationTime, true);
			try {
				// A missing or unparsable cache falls back to 0, so a limited network is allowed
				// at once.
				LastCommunicationTime = Convert.ToInt32 (lastCommunicationTimeCache.ToString ());
			} catch {
				LastCommunicationTime = 0;
			}
		}

		public bool IsActive {
			get {
				if (!isActiveOverride) {
					return false;
				}

				if (ForceCommunication) {
					return true;
				}

				//NetworkState checks
				switch (NetworkState) {
				case FuzzyNetworkState.Unlimited: //If the user can send data over this network
					return true;
				case FuzzyNetworkState.Limited: //check once per day if Fuzzy
					// For example, last contact at 1000 allows sending only once the clock passes
					// 87400.
					return (LastCommunicationTime + 60 * 60 * 24) < Utilities.GetUnixTimestamp ();
				default:
					return false;
				}
			}

			set { isActiveOverride = value; }
		}

		public bool TestCommunication(string apiHost)
		{
			var dict = clientPoster.TestPing (apiHost);
			IsActive = dict.ContainsKey (Resources.PingOkayReply);

			if (dict.ContainsKey (Resources.PingRequestDeviceInfoReply)) {
				MessageBus.FireEvent (MessageBusEvent.SendDeviceInfo);
			}

			// Returns through the IsActive getter, so a pong on a limited network contacted within
			// the day still reports false.
			return IsActive;
		}
	}
}
