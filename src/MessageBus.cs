/*
 * A process-wide publish/subscribe registry: listeners register per event, and FireEvent calls
 * each one synchronously on the firing thread with the event and optional data.
 */
using System.Collections.Generic;

namespace Xamarin.InsightsCore
{
	static class MessageBus
	{
		public delegate void Listener(MessageBusEvent eventName, object extraData);

		private static Dictionary<MessageBusEvent, HashSet<Listener>> eventStorage;

		public static void AddListener(MessageBusEvent eventName, Listener listener)
		{
			if (eventStorage == null) {
				eventStorage = new Dictionary<MessageBusEvent, HashSet<Listener>> ();
			}

			if (!eventStorage.ContainsKey (eventName)) {
				eventStorage [eventName] = new HashSet<Listener> ();
			}

			// A HashSet stores each delegate once, so adding the same listener twice still calls
			// it once per event.
			eventStorage [eventName].Add (listener);
		}

		public static void FireEvent(MessageBusEvent eventName, object extraData)
		{
			if (eventStorage == null || !eventStorage.ContainsKey (eventName)) {
				return;
			}

			foreach (var listener in eventStorage[eventName]) {
				listener.Invoke (eventName, extraData);
			}
		}

		public static void FireEvent(MessageBusEvent eventName)
		{
			FireEvent (eventName, null);
		}
	}
}
