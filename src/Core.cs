/*
 * Core holds the SDK's runtime state and routes identify, track, report and crash-blob calls to a
 * WebApi. Initialize must run first: it stores the WebApi, subscribes to the platform's exception,
 * background, terminating, crash-blob and network events, and schedules a device-info check. Each
 * entry point first calls DoChecks, which throws when Initialize has not run and returns true,
 * meaning skip, when collection is disabled or an internal exception has silently disabled the
 * SDK. Failures during submission go to the platform's EmitInternalException instead of reaching
 * the caller. Identity and device info are submitted only when their cached representation's
 * Update call returns true, or when device info is forced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
    internal class Core
    {
        internal WebApi WebApi;
		/// <summary>
		/// Plain fields, so settings made before Initialize are kept and read later by DoChecks and
		/// Initialize.
		/// </summary>
		private bool disableCollection;
        private bool disableDataCommunication;
	    /// <summary>
	    /// Set from an internal exception's DisableInsights flag. Once true it stays true, because
	    /// HandleInternalException returns through DoChecks before it can reassign it.
	    /// </summary>
	    private bool silentDisable;
	    private volatile string userIdentity;
        public Core ()
        {
            DisableExceptionCatching = false;
			disableDataCommunication = false;
			silentDisable = false;
			userIdentity = "";
			disableCollection = false;
        }
        /// <summary>
        /// Requires Initialize first, because WebApi is dereferenced without a null check.
        /// </summary>
        public bool ForceDataCommunication
        {
            get { return WebApi.networkAvailability.ForceCommunication; }
            set { WebApi.networkAvailability.ForceCommunication = value; }
        }

	    public bool DisableCollection
	    {
			get { return disableCollection; }
		    set 
			{
				// Turning collection back on asks WebApi to queue a communication; before
				// Initialize the null-conditional makes this a no-op.
				if (!value)
				{
					WebApi?.QueueCommunication();
				}

			    disableCollection = value;
		    }
	    }

	    public bool DisableDataCommunication
	    {
			get { return disableDataCommunication; }
            set 
            {
                // Before Initialize only the field is stored; Initialize copies its negation into
                // IsActive.
                if (WebApi != null)
                    WebApi.networkAvailability.IsActive = !value;
                disableDataCommunication = value;
				// A communication is queued whether transmission is being enabled or disabled.
				WebApi?.QueueCommunication();
			}
		}

	    public bool DisableExceptionCatching{ get; set; }

	    /// <summary>
	    /// Returns true when the caller should skip its work. A missing WebApi throws
	    /// InsightsIsNotInitialized, so calls made before Initialize fail loudly instead of being
	    /// dropped.
	    /// </summary>
	    private bool DoChecks()
	    {
			if (WebApi == null)
			{
				throw new InsightsIsNotInitialized();
			}

			return silentDisable || DisableCollection;
	    }
		
	    /// <summary>
	    /// The Update result of these caches decides whether identity and device info are sent.
	    /// </summary>
	    private readonly CachedString cachedIdentity = new CachedString(Resources.StoredIdentityHash, false);
	    private readonly CachedString cachedDeviceInfo = new CachedString(Resources.StoredDeviceInfoHash, false);

        private void HandleInternalException(object source, PortableUnhandledExceptionEventArgs arguments)
        {
        	var e = arguments.Exception;
			if (DoChecks())
			{
				return;
			}

			// A true DisableInsights turns off all later Core work, including this handler.
			silentDisable = arguments.DisableInsights;

			Device.PlatformServices.LogDebug("Internal Exception Detected: " + e);
			WebApi.SubmitExceptionAndSave(e, ReportSeverity.Error, Resources.UnhandledExceptionNote);
        }
		
        public void Initialize (string apiKey)
        {
            // The host comes from the INSIGHTS_API_HOST environment variable when set, otherwise
            // from WebApi.API_HOST.
            Initialize(new WebApi(apiKey, Environment.GetEnvironmentVariable("INSIGHTS_API_HOST") ?? WebApi.API_HOST));
        }

        public void Initialize(WebApi webApi)
        {
            // Repeat calls are ignored, so the first WebApi stays and no handler is subscribed
            // twice.
            if (WebApi != null)
            {
                return;
            }

            WebApi = webApi;
            // Applies a DisableDataCommunication value that was set before Initialize.
            WebApi.networkAvailability.IsActive = !disableDataCommunication;

            Device.PlatformServices.InternalException += HandleInternalException;
            Device.PlatformServices.UnhandledException += PlatformServicesOnUnhandledException;
            
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;

            // DeviceInfoCheck blocks on a task, so it runs in a continuation after
            // Utilities.Delay(5000) rather than on the caller's thread.
            Utilities.Delay (5000).ContinueWith(task => DeviceInfoCheck());
            // Goes through DoChecks, so the AppStarted event is skipped when collection is already
            // disabled.
            Track(Resources.TrackStrings.AppState, new Dictionary<string, string> {{Resources.TrackStrings.AppStatus, Resources.TrackStrings.AppStarted}});
            Device.PlatformServices.BackgroundStateChange += (sender, change) => OnBackgroundStateChange(change.IsBackgrounded);

            Device.PlatformServices.Terminating += (source, args) => OnTerminating();

            Device.PlatformServices.NewCrashBlob += OnNewCrashBlob;                     

            Device.PlatformServices.NetworkChanged += OnNetworkChanged;
            // Ready is called only after every handler above is attached.
            Device.PlatformServices.Ready();


            // The SendDeviceInfo message forces submission even when the cached device info
            // reports no change.
            MessageBus.AddListener(MessageBusEvent.SendDeviceInfo, (name, data) => DeviceInfoCheck(true));
        }
        
        /// <summary>
        /// Has no DoChecks call, so the network state is kept current even while collection is
        /// disabled.
        /// </summary>
        private void OnNetworkChanged(object sender, FuzzyNetworkChangeEventArgs fuzzyNetworkChangeEventArgs)
        {
            WebApi.networkAvailability.NetworkState = fuzzyNetworkChangeEventArgs.State;
            WebApi.QueueCommunication();
        }
		
        private void OnNewCrashBlob(object source, PortableCrashBlobEventArgs args)
        {
        	if (DoChecks())
			{
				return;
			}

            try
            {
				WebApi.SubmitCrashBlob (args.Blob, args.BlobType);				
            }
        	catch (Exception e)
            {
				Device.PlatformServices.EmitInternalException (e, false);
            }
        }

        /// <summary>
        /// Builds the Identity's representation and returns whether cachedIdentity.Update accepted
        /// it as new.
        /// </summary>
        private bool CacheIdentify(string uid, IDictionary<string, string> data)
        {
            var newIdentity = new Identity(uid, data);
			return cachedIdentity.Update(newIdentity.GetRepresentation());
        }
        
        public void Identify (string uid, string key, string value)
        {
            if (DoChecks())
            {
                return;
            }

            // The identity is recorded before the cache check, even when nothing ends up
            // submitted.
            userIdentity = uid;

			try
			{
				// The single pair is wrapped in a one-entry dictionary for caching. Submission
				// happens only when Update returns true.
				if (CacheIdentify (uid, new Dictionary<string, string> { { key, value } }))
				{
					WebApi.SubmitIdentifyInformation (uid, key, value);				
				}
			}
			catch (Exception e)
			{
				Device.PlatformServices.EmitInternalException(e, false);
			}
		}

        public void Identify(string uid, IDictionary<string, string> data)
        {
            if (DoChecks())
            {
                return;
            }

            userIdentity = uid;

			try
			{
				if (CacheIdentify (uid, data))
				{
					WebApi.SubmitIdentifyInformation (uid, data);
				}
			}
			catch (Exception e)
			{
				Device.PlatformServices.EmitInternalException(e, false);
			}
		}

		public void Track(string uid, IDictionary<string, string> table = null)
		{
			if (DoChecks())
			{
				return;
			}

			try
			{
				WebApi.SubmitTrackInformation(uid, table);
			}
			catch (Exception e)
			{
				Device.PlatformServices.EmitInternalException(e, false);
			}
		}
		
		/// <summary>
		/// Returns null when DoChecks says skip, so callers must check before using the handle. The
		/// callback submits the Uid and Table carried by the handle's event args.
		/// </summary>
		public ITrackHandle TrackTime(string uid, IDictionary<string, string> table = null)
		{
			if (DoChecks())
			{
				return null;
			}

			return new TrackHandle(uid, table, (source, args) =>
			{
				try
				{
					WebApi.SubmitTrackInformation(args.Uid, args.Table);
				}
				catch (Exception e)
				{
					Device.PlatformServices.EmitInternalException(e, false);
				}
			});
		}

		public void Report(Exception exception = null, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			if (DoChecks())
			{
				return;
			}

			// A null exception is silently ignored.
			if (exception == null)
			{
				return;
			}

			try
			{
				WebApi.SubmitException (exception, warningLevel, Resources.HandledExceptionNote);
			}	
			catch (Exception e)
			{
				Device.PlatformServices.EmitInternalException(e, false);
			}
		}

		public void Report(Exception exception, IDictionary extraData, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			if (DoChecks())
			{
				return;
			}

			if (exception == null)
			{
				return;
			}

			// A null extraData is allowed; entries overwrite existing keys in exception.Data.
			if (extraData != null)
			{
				foreach (DictionaryEntry iter in extraData)
				{
					exception.Data[iter.Key] = iter.Value;
				}
			}		

			try
			{
				// The nested Report runs DoChecks again and does the actual submission.
				Report (exception, warningLevel);
			}
			catch (Exception e)
			{
				Device.PlatformServices.EmitInternalException(e, false);
			}
		}
		
		public void Report(Exception exception, string key, string value, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			if (DoChecks())
			{
				return;
			}

			if (exception == null)
			{
				return;
			}

			try
			{
				exception.Data[key] = value;
				Report (exception, warningLevel);
			}
			catch (Exception e)
			{
				Device.PlatformServices.EmitInternalException(e, false);
			}
		}
		public void ReportCrashBlob(byte[] blob, string type)
		{
			if (DoChecks())
			{
				return;
			}

			try
			{
				WebApi.SubmitCrashBlob (blob, type);
			}
			catch (Exception e)
			{
				Device.PlatformServices.EmitInternalException(e, false);
			}
		}

		/// <summary>
		/// Has no DoChecks of its own; Track performs it, and any exception Track throws is caught
		/// here.
		/// </summary>
		private void OnBackgroundStateChange(bool backgroundState)
		{
			Device.PlatformServices.LogDebug("Background state change event");
			try
			{
				// True maps to AppBackgrounded and false to AppResumed.
				Track (Resources.TrackStrings.AppState, new Dictionary<string, string> { { Resources.TrackStrings.AppStatus, backgroundState ? Resources.TrackStrings.AppBackgrounded : Resources.TrackStrings.AppResumed } });
			}
			catch (Exception e)
			{
				Device.PlatformServices.EmitInternalException(e, false);
			}
		}

        private void OnTerminating()
        {
			if (DoChecks())
			{
				return;
			}

			try
			{

				Track (Resources.TrackStrings.AppState, new Dictionary<string, string> { { Resources.TrackStrings.AppStatus, Resources.TrackStrings.AppTerminated } });
				// The blocking save runs after the AppTerminated event has been handed to Track.
				WebApi.SaveBlocking ();
			}
			catch(Exception e)
			{
				Device.PlatformServices.EmitInternalException(e, false);
			}
        }

	    /// <summary>
	    /// Returns true when the stored image differs from the current representation. A missing
	    /// file reads as an empty string, which differs from any non-empty representation.
	    /// </summary>
	    internal bool DeviceInfoChanged(DeviceInfoData deviceInfoData)
	    {
			string deviceInfoFromDisk = IOWriter.ReadDiskImage (Resources.StoredDeviceInfoHash);
			return string.Compare (deviceInfoFromDisk, deviceInfoData.GetRepresentation (), StringComparison.CurrentCulture) != 0;
	    }

        private void DeviceInfoCheck(bool forceUpdate = false)
        {
			if (DoChecks ())
			{
				return;
			}

			var dataTask = Device.PlatformServices.GetDeviceInfoData();
            // Blocks until the platform supplies device info; a fault in that task surfaces here
            // as an AggregateException.
            dataTask.Wait();
            var deviceInfoData = dataTask.Result;

            // Update is the first operand, so the cache is refreshed even when forceUpdate alone
            // triggers the send.
            if(cachedDeviceInfo.Update(deviceInfoData.GetRepresentation()) || forceUpdate)
            {                
				WebApi.SubmitDeviceInfo(new DeviceInfo(deviceInfoData));                
            }
        }
		
		/// <summary>
		/// Writes the full representation to the StoredDeviceInfoHash file, the same file
		/// DeviceInfoChanged reads.
		/// </summary>
		internal void WriteStoredDeviceInfoHash(DeviceInfoData deviceInfoData)
		{
			IOWriter.WriteDiskImage (Resources.StoredDeviceInfoHash, deviceInfoData.GetRepresentation());
		}
        private void OnUnhandledException(Exception exception)
        {
            if (DoChecks())
            {
                return;
            }
            
			// Only unhandled-exception reporting is suppressed; the calling handler has already
			// unsubscribed itself.
			if (DisableExceptionCatching)
            {
                return;
            }

            Device.PlatformServices.LogDebug(exception.ToString());
            try
            {
                // Records AppCrashed, then submits the exception with Error severity and saves.
                Track (Resources.TrackStrings.AppState, new Dictionary<string, string> { { Resources.TrackStrings.AppStatus, Resources.TrackStrings.AppCrashed } });
				WebApi.SubmitExceptionAndSave(exception, ReportSeverity.Error, Resources.UnhandledExceptionNote);
            }
            catch (Exception)
            {
                Device.PlatformServices.LogDebug("Could not send exception, just saving.. ");
                // If tracking or submission throws, this falls back to a blocking save of what is
                // already queued.
                WebApi.SaveBlocking();
            }
        }
        
        private void PlatformServicesOnUnhandledException(object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
        {
			if (DoChecks())
			{
				return;
			}

			// Unsubscribes before handling, so only the first unhandled exception is reported.
			Device.PlatformServices.UnhandledException -= PlatformServicesOnUnhandledException;
            OnUnhandledException (portableUnhandledExceptionEventArgs.Exception);
        }

        private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            if (DoChecks())
            {
                return;
            }

            // Unsubscribes the same way; the exception passed on is the task's AggregateException.
            TaskScheduler.UnobservedTaskException -= TaskSchedulerOnUnobservedTaskException;
            OnUnhandledException (unobservedTaskExceptionEventArgs.Exception);
        }
    }
}
