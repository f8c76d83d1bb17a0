/*
 * Static registry for the platform services object and the single Core instance. PlatformServices
 * must be assigned, which Insights.Initialize does, before it is read; an earlier read throws,
 * while PlatformServiceExists checks without throwing. Core is created lazily through
 * double-checked locking.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{

    internal static class Device
    {
        private static IPlatformServices platformServices;

        /// <summary>
        /// Flags default to None and are set through Insights.DisableCollectionTypes; they are
        /// readable before initialization.
        /// </summary>
        public static Insights.CollectionTypes DisabledCollectionTypes = Insights.CollectionTypes.None;

        internal static IPlatformServices PlatformServices
        {
            get
            {
                if (platformServices == null)
                {
                    throw new InvalidOperationException("You MUST call Xamarin.Insights.Initialize(); prior to using it.");
                }
                
                return platformServices;
            }
            set { platformServices = value; }
        }

        internal static bool PlatformServiceExists
        {
            get { return platformServices != null; }
        }
        
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Volatile, so the unlocked first check in the Core getter sees a fully constructed
        /// instance.
        /// </summary>
        private static volatile Core core;

        internal static Core Core
        {
            get
            {
                if (core != null)
                {
                    return core;
                }
                lock (SyncRoot)
                {
                    if (core == null)
                    {
                        core = new Core();
                    }
                }
                return core;
            }
        }

        public static string Id
        {
            get { return PlatformServices.GetDeviceId(); }
        }
        
	    /// <summary>
	    /// Uses the platformServices field directly, bypassing the getter's null check. An empty
	    /// file yields 0; otherwise the result is the stored string's GetHashCode.
	    /// </summary>
	    public static Task<int> GetStoredDeviceInfoHash()
	    {
		    return Task.Factory.StartNew(() =>
		    {
			    Task<Stream> readTask = platformServices.GetFileReadStream(Resources.StoredDeviceInfoHash);
			    readTask.Wait();
			    using (Stream diskReadStream = readTask.Result)
			    {
				    if (diskReadStream.Length < 1)
					    return 0;
				    byte[] buffer = new byte[diskReadStream.Length];
				    // A single Read call, with the stream length cast to int.
				    diskReadStream.Read(buffer, 0, (int)diskReadStream.Length);
				    var storedDeviceInfo = new System.Text.UTF8Encoding().GetString(buffer, 0, buffer.Length);
				    return storedDeviceInfo.GetHashCode();
			    }
            });
        }
    }
}
