/*
 * Supplies the desktop implementation of the platform services: it raises events for unhandled
 * exceptions, internal exceptions, background changes, termination and network state, and provides
 * hashing, a hardware-derived id, app and device snapshots, file storage and factories for
 * compression, posting and timing. The main constructor hooks the process-wide AppDomain unhandled
 * exception event and forwards it, while the emitter constructor and InjectMockEventEmitter route
 * a test emitter's exceptions to the same subscribers instead. Every file operation resolves
 * ConfigDirectory on each call and creates that folder when it is missing. Several device and app
 * values are fixed placeholders rather than measured.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;
using Environment = System.Environment;

namespace Xamarin.InsightsCore
{
    internal class PlatformServices : IPlatformServices
    {
        public delegate void UnhandledExceptionMockHandler(Exception exception);

        /// <summary>
        /// Backing delegates for the public events below; the custom accessors read and swap them
        /// directly, and null means there are no subscribers.
        /// </summary>
        private event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledExceptionEvent;

        private event EventHandler<PortableUnhandledExceptionEventArgs> InsightsInternalException;

        private event EventHandler<BackgroundedChangedEventArgs> BackgroundedChanged;

        private event EventHandler<EventArgs> TerminatingEvent;

        private event EventHandler<PortableCrashBlobEventArgs> NewCrashBlobEvent;

        private event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChangedEvent;

        /// <summary>
        /// Last state passed to SetBackgroundState; starts false, meaning foreground, and is also
        /// copied into every AppState snapshot.
        /// </summary>
        private bool isSuspended = false;

        private string versionIdentifier { get; set; }

        /// <summary>
        /// Last segment of the default storage folder built by ConfigDirectory.
        /// </summary>
        private string clientNamespaceIdentifier { get; set; }

        /// <summary>
        /// When not null this replaces the default storage folder; it is read on every file
        /// operation, so changing it later redirects later reads, writes and deletes.
        /// </summary>
        public string OverrideCacheDirectory;

        /// <summary>
        /// Records the identifiers and subscribes to the AppDomain unhandled exception event, so
        /// every exception reaching it is passed on to UnhandledException subscribers of this
        /// instance.
        /// </summary>
        public PlatformServices(string versionIdentifier, string clientNamespaceIdentifier, string cacheDirectoryOverride = null)
        {
            this.versionIdentifier = versionIdentifier;
            this.clientNamespaceIdentifier = clientNamespaceIdentifier;
            this.OverrideCacheDirectory = cacheDirectoryOverride;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            LogDebug("Attaching unhandled exception handler");
        }

        /// <summary>
        /// Does not hook the AppDomain, so UnhandledException fires only for exceptions coming from
        /// the given emitter; with a null emitter it never fires unless InjectMockEventEmitter
        /// attaches one later.
        /// </summary>
        public PlatformServices(IMockUnhandledExceptionEventEmitter eventEmitter)
        {
            if (eventEmitter != null)
                eventEmitter.UnhandledException += MockOnUnhandledException;
        }

        /// <summary>
        /// Forwards the emitter's event with its original sender and arguments unchanged.
        /// </summary>
        private void MockOnUnhandledException(object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
        {
            this.UnhandledExceptionEvent?.Invoke(sender, portableUnhandledExceptionEventArgs);
        }

        /// <summary>
        /// Wraps the exception in the portable args type first; the ?. call reads the delegate
        /// once, so a concurrent unsubscribe cannot empty it between the check and the call.
        /// </summary>
        private void HandleException(object sender, Exception exception)
        {
			var args = new PortableUnhandledExceptionEventArgs { Exception = exception };
			LogDebug("Handling exception: " + exception);
            this.UnhandledExceptionEvent?.Invoke(sender, args);
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            HandleException(sender, (Exception)unhandledExceptionEventArgs.ExceptionObject);
        }

        /// <summary>
        /// All six public events use this pattern: build the new handler list from a snapshot,
        /// publish it with CompareExchange only if the field still holds that snapshot, and retry
        /// otherwise, so concurrent add and remove calls never drop each other's handler.
        /// </summary>
        public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException
        {
            add
            {
                var current = this.UnhandledExceptionEvent;
                EventHandler<PortableUnhandledExceptionEventArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<PortableUnhandledExceptionEventArgs>)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.UnhandledExceptionEvent, combined, previous);
                } while (current != previous);
            }
            // Delegate.Remove takes out the last matching entry; removing a handler that was never
            // added returns the same list, so the exchange succeeds and the loop ends after one
            // pass.
            remove
            {
                var current = this.UnhandledExceptionEvent;
                EventHandler<PortableUnhandledExceptionEventArgs> previous;
                do
                {
                    previous = current;
                    var remaining = (EventHandler<PortableUnhandledExceptionEventArgs>)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.UnhandledExceptionEvent, remaining, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised by EmitInternalException for failures inside the library, kept apart from the
        /// application's own unhandled exceptions.
        /// </summary>
        public event EventHandler<PortableUnhandledExceptionEventArgs> InternalException
        {
            add
            {
                var current = this.InsightsInternalException;
                EventHandler<PortableUnhandledExceptionEventArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<PortableUnhandledExceptionEventArgs>)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.InsightsInternalException, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = this.InsightsInternalException;
                EventHandler<PortableUnhandledExceptionEventArgs> previous;
                do
                {
                    previous = current;
                    var remaining = (EventHandler<PortableUnhandledExceptionEventArgs>)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.InsightsInternalException, remaining, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised by SetBackgroundState, and only when the state actually changes.
        /// </summary>
        public event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange
        {
            add
            {
                var current = this.BackgroundedChanged;
                EventHandler<BackgroundedChangedEventArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<BackgroundedChangedEventArgs>)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.BackgroundedChanged, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = this.BackgroundedChanged;
                EventHandler<BackgroundedChangedEventArgs> previous;
                do
                {
                    previous = current;
                    var remaining = (EventHandler<BackgroundedChangedEventArgs>)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.BackgroundedChanged, remaining, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised by EmitTerminating, which passes null as the event arguments.
        /// </summary>
        public event EventHandler<EventArgs> Terminating
        {
            add
            {
                var current = this.TerminatingEvent;
                EventHandler<EventArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<EventArgs>)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.TerminatingEvent, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = TerminatingEvent;
                EventHandler<EventArgs> previous;
                do
                {
                    previous = current;
                    var remaining = (EventHandler<EventArgs>)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.TerminatingEvent, remaining, previous);
                } while (current != previous);
            }
        }

        public event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob
        {
            add
            {
                var current = this.NewCrashBlobEvent;
                EventHandler<PortableCrashBlobEventArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<PortableCrashBlobEventArgs>)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.NewCrashBlobEvent, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = this.NewCrashBlobEvent;
                EventHandler<PortableCrashBlobEventArgs> previous;
                do
                {
                    previous = current;
                    var remaining = (EventHandler<PortableCrashBlobEventArgs>)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.NewCrashBlobEvent, remaining, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised from Ready, always with the fixed Unlimited state.
        /// </summary>
        public event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged
        {
            add
            {
                var current = this.NetworkChangedEvent;
                EventHandler<FuzzyNetworkChangeEventArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<FuzzyNetworkChangeEventArgs>)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.NetworkChangedEvent, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = this.NetworkChangedEvent;
                EventHandler<FuzzyNetworkChangeEventArgs> previous;
                do
                {
                    previous = current;
                    var remaining = (EventHandler<FuzzyNetworkChangeEventArgs>)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.NetworkChangedEvent, remaining, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Reports the network as Unlimited to whoever is subscribed at the moment; no real network
        /// monitoring happens here, so handlers must be attached before Ready is called to receive
        /// it.
        /// </summary>
        public void Ready()
        {
            if (NetworkChangedEvent != null)
            {
                NetworkChangedEvent(this, new FuzzyNetworkChangeEventArgs(FuzzyNetworkState.Unlimited));
            }
        }

        /// <summary>
        /// Attaches a test emitter after construction; calling it twice with the same emitter
        /// subscribes twice, so each of its exceptions is forwarded twice.
        /// </summary>
        public void InjectMockEventEmitter(IMockUnhandledExceptionEventEmitter eventEmitter)
        {
            if (eventEmitter != null)
                eventEmitter.UnhandledException += MockOnUnhandledException;
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        /// <summary>
        /// Hashes the UTF-16 bytes of the input with SHA-512 and formats the 64 result bytes as
        /// uppercase hex pairs joined by dashes, 191 characters in all; CachedString compares these
        /// strings to spot changed data. A null input makes GetBytes throw.
        /// </summary>
        public string GenerateHash(string input)
        {
            var hash = new SHA512Managed();
            var hashBytes = hash.ComputeHash(Encoding.Unicode.GetBytes(input));
            return BitConverter.ToString(hashBytes);
        }

        /// <summary>
        /// Passes the exception and the disableInsights flag to subscribers for them to act on;
        /// with no subscribers it returns without doing anything.
        /// </summary>
        public void EmitInternalException(Exception exception, bool disableInsights = false)
        {
            if (this.InsightsInternalException == null)
            {
                return;
            }

            try
            {
                this.InsightsInternalException(this, new PortableUnhandledExceptionEventArgs(exception, disableInsights));    
            }
            catch (NullReferenceException)
            {
                // Failure could very well be that event handlers aren't attached, ignore.
                // Also can be thrown if the event handlers are removed between check and dispatch. Probably still indicative that they aren't available.
            }
            
        }

        public void EmitTerminating()
        {
            if (this.TerminatingEvent == null)
            {
                return;
            }

            try
            {
                // The event arguments are null, so handlers must not dereference that parameter.
                this.TerminatingEvent(this, null);
            }
            catch (NullReferenceException)
            {
                // Failure could very well be that event handlers aren't attached, ignore.
                // Also can be thrown if the event handlers are removed between check and dispatch. Probably still indicative that they aren't available.
            }
        }

        /// <summary>
        /// Same-value calls return before the field changes, so subscribers only see transitions:
        /// true, true, false raises two events, true then false.
        /// </summary>
        public void SetBackgroundState(bool isSuspendedState)
        {
            if (isSuspendedState == isSuspended)
            {
                // Ignore repeats
                return;
            }

            // Stored even when nobody is subscribed, so IsBackgrounded and GetAppStateBlocking
            // still reflect it.
            isSuspended = isSuspendedState;

            if (this.BackgroundedChanged == null)
            {
                return;
            }

            try
            {
                this.BackgroundedChanged(this, new BackgroundedChangedEventArgs(isSuspended));
            }
            catch (NullReferenceException)
            {
                // Failure could very well be that event handlers aren't attached, ignore.
                // Also can be thrown if the event handlers are removed between check and dispatch. Probably still indicative that they aren't available.
            }
        }

        public bool IsBackgrounded()
        {
            return isSuspended;
        }

        /// <summary>
        /// A new processor is created on each call; nothing is cached.
        /// </summary>
        public IExceptionProcessor GetExceptionProcessor()
        {
            return new DefaultExceptionProcessor();
        }

        /// <summary>
        /// Joins the physical address text of every network interface in enumeration order, hashes
        /// its UTF-8 bytes with SHA-512 and formats them as dashed hex; adding, removing or
        /// reordering adapters changes the result. It uses UTF-8 where GenerateHash uses UTF-16, so
        /// the two give different output for the same text.
        /// </summary>
        public string GetDeviceId()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            var physicalAddress = interfaces.Aggregate("", (current, nic) => current + nic.GetPhysicalAddress());
            var hash = new SHA512Managed();
            var hashBytes = hash.ComputeHash(Encoding.UTF8.GetBytes(physicalAddress));
            return BitConverter.ToString(hashBytes);
        }

        /// <summary>
        /// This and GetDeviceState only move the blocking builders onto a task started by
        /// Task.Factory.StartNew; the values are computed synchronously inside it.
        /// </summary>
        public Task<AppState> GetAppState()
        {
            return Task.Factory.StartNew(GetAppStateBlocking);
        }

        public Task<DeviceState> GetDeviceState()
        {
            return Task.Factory.StartNew(GetDeviceStateBlocking);
        }

        /// <summary>
        /// Mixes fixed placeholders (manufacturer, model, operator, not jailbroken, no drives) with
        /// values read from the runtime: entry assembly name, OS platform and version string,
        /// processor count, UI culture name and total memory, all gathered when the task runs.
        /// </summary>
        public Task<DeviceInfoData> GetDeviceInfoData()
        {
            // Nothing is ever added to this list, so Drives is an empty array.
            var drives = new List<Drive>();

            return Task.Factory.StartNew(() => new DeviceInfoData
            {
                ApplicationID = Assembly.GetEntryAssembly().GetName().Name,
                Drives = drives.ToArray(),
                Jailbroken = false,
                Manufacturer = "unknown",
                MobileOperator = "unknown",
                Model = "unknown",
                OS = Environment.OSVersion.Platform.ToString(),
                TotalMemory = GetTotalMemory(),
                Version = Environment.OSVersion.VersionString,
                CpuCount = Environment.ProcessorCount,
                Locale = CultureInfo.CurrentUICulture.Name
            });
        }

        public Task<Stream> GetFileReadStream(string id)
        {
            return Task.Factory.StartNew(() => GetFileReadStreamBlocking(id));
        }

        /// <summary>
        /// Opens the stored file for reading; if it doesn't exist an empty file is created and that
        /// writable stream is returned, so a missing id still yields a stream. The caller owns the
        /// stream and must dispose it.
        /// </summary>
        private Stream GetFileReadStreamBlocking(string id)
        {
            if (!Directory.Exists(this.ConfigDirectory))
            {
                Directory.CreateDirectory(this.ConfigDirectory);
            }

            var filename = Path.Combine(this.ConfigDirectory, id);
            try
            {
                return File.OpenRead(filename);
            } catch (FileNotFoundException)
            {
                return File.Create(filename);
            }
        }

        public Task<Stream> GetFileWriteStream(string id)
        {
            return Task.Factory.StartNew(() => GetFileWriteStreamBlocking(id));
        }

        /// <summary>
        /// File.Create truncates any existing file, so each write stream replaces the previous
        /// contents entirely; the caller must dispose it to release the file.
        /// </summary>
        public Stream GetFileWriteStreamBlocking(string id)
        {
            if (!Directory.Exists(this.ConfigDirectory))
            {
                Directory.CreateDirectory(this.ConfigDirectory);
            }

            var filename = Path.Combine(this.ConfigDirectory, id);
            return File.Create(filename);
        }

        /// <summary>
        /// Returns full paths as Directory.GetFiles gives them, not bare ids, and an empty array
        /// when nothing is stored.
        /// </summary>
        public string[] GetDirectoryListing()
        {
            if (!Directory.Exists(this.ConfigDirectory))
            {
                Directory.CreateDirectory(this.ConfigDirectory);
            }

            return Directory.GetFiles(this.ConfigDirectory);
        }

        /// <summary>
        /// Any exception from File.Delete is logged and not rethrown; File.Delete itself treats a
        /// missing file as no error.
        /// </summary>
        public void DeleteFile(string filename)
        {
            if (!Directory.Exists(this.ConfigDirectory))
            {
                Directory.CreateDirectory(this.ConfigDirectory);
            }

            try
            {
                File.Delete(Path.Combine(this.ConfigDirectory, filename));
            }
            catch (Exception ex)
            {
                LogDebug("Could not delete file: " + filename + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Only Backgrounded reflects real state; memory use and orientation are fixed values.
        /// </summary>
        public AppState GetAppStateBlocking()
        {
            return new AppState
                       {
                           Backgrounded = isSuspended,
                           MemoryUse = 1024,
                           Orientation = Orientation.Unknown
                       };
        }

        /// <summary>
        /// Apart from TotalMemory, every field is a fixed value such as a full battery and unknown
        /// network.
        /// </summary>
        public DeviceState GetDeviceStateBlocking()
        {
            return new DeviceState
                       {
                           BatteryLevel = 100.0f,
                           Charging = false,
                           DeviceOrientation = Orientation.Unknown,
                           FreeSpace = 0,
                           MemoryUse = 0,
                           MobileOperator = "",
                           NetworkState = Network.Unknown,
                           TotalMemory = GetTotalMemory()
                       };
        }

        /// <summary>
        /// Reads the Mono runtime's "Total Physical Memory" performance counter; when that category
        /// is unavailable the constructor throws InvalidOperationException and 0 is returned, while
        /// other exception types propagate.
        /// </summary>
        private static long GetTotalMemory()
        {
            try
            {
                using (var pc = new PerformanceCounter("Mono Memory", "Total Physical Memory"))
                {
                    return pc.RawValue;
                }
            }
            catch (InvalidOperationException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Resolved on every access: the override when set, otherwise LocalApplicationData combined
        /// with "XamarinInsights" and clientNamespaceIdentifier, so namespace "app" gives a folder
        /// ending in XamarinInsights/app.
        /// </summary>
        private string ConfigDirectory
        {
            get
            {
                if (this.OverrideCacheDirectory != null)
                {
                    return this.OverrideCacheDirectory;
                }

                var storage = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                return Path.Combine(storage, "XamarinInsights", this.clientNamespaceIdentifier);
            }
        }

        /// <summary>
        /// Returns the version identifier given to the main constructor.
        /// </summary>
        public string GetAppVersion()
        {
            return this.versionIdentifier;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogDebug(string message)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogWarning(string message)
        {
            message = "Warning: " + message;
        }

        /// <summary>
        /// Both compression members delegate to CompressionHandler, so the check and the wrapping
        /// stream come from the same place.
        /// </summary>
        public bool IsCompressedStreamSupported()
        {
            return CompressionHandler.PerformCompressionCheck();
        }

        public Stream GetCompressedStream(Stream stream, CompressionMode compressionMode)
        {
            return CompressionHandler.GetCompressedStream(stream, compressionMode);
        }


        /// <summary>
        /// A new poster is created on each call.
        /// </summary>
        public IWebPoster CreateWebPoster()
        {
            return new WebPoster40();
        }

        /// <summary>
        /// A new stopwatch is created on each call, so callers never share timing state.
        /// </summary>
        public IStopwatch GetStopwatch()
        {
            return new PlatformStopWatch();
        }
    }
}
