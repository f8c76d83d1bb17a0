using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	internal interface IPlatformServices
	{
		// platform exception event
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
		event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
		event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;
		event EventHandler<EventArgs> Terminating;
		
		event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
		
		event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
		
		/// <summary>
		/// "I'm ready for business"
		/// </summary>
		void Ready();

		void InjectMockEventEmitter(IMockUnhandledExceptionEventEmitter eventEmitter);

		/// <summary>
		/// Gets a unique ID usable for the current device, or null if an unique ID cannot be created; should be
		/// roughly hashed by the caller.
		/// </summary>
		/// <returns>Unique ID.</returns>
		string GetDeviceId();

		bool IsBackgrounded();

		/// <summary>
		/// Gets the exception processor.
		/// </summary>
		IExceptionProcessor GetExceptionProcessor();

		/// <summary>
		/// Gets all assemblies in the runtime.
		/// </summary>
		Assembly[] GetAssemblies();

		/// <summary>
		/// Gets the app state.
		/// </summary>
		Task<AppState> GetAppState();

		/// <summary>
		/// Gets the device state.
		/// </summary>
		Task<DeviceState> GetDeviceState();

		/// <summary>
		/// Gets device information.
		/// </summary>
		Task<DeviceInfoData> GetDeviceInfoData();

		/// <summary>
		/// Gets a readable stream for a given filename.
		/// </summary>
		/// <returns>Stream.</returns>
		Task<Stream> GetFileReadStream(string id);

		/// <summary>
		/// Gets a writable stream for a given filename.
		/// </summary>
		/// <returns>Stream.</returns>
		Task<Stream> GetFileWriteStream(string id);

		/// <summary>
		/// Gets the file write stream blocking. Used for crash actions.
		/// </summary>
		Stream GetFileWriteStreamBlocking(string id);

		/// <summary>
		/// Gets a listing of all the files valid for the current storage engine.
		/// </summary>
		/// <returns>String[].</returns>
		string[] GetDirectoryListing();

		/// <summary>
		/// Deletes a file file for the current storage engine.
		/// </summary>
		void DeleteFile(string filename);

		/// <summary>
		/// Gets the app state, but blocking.
		/// </summary>
		AppState GetAppStateBlocking();

		/// <summary>
		/// Gets the device state, but blocking.
		/// </summary>
		DeviceState GetDeviceStateBlocking();

		string GetAppVersion();

		/// <summary>
		/// Logs a debug message for the platform.
		/// </summary>
		void LogDebug(string message);

		/// <summary>
		/// Logs a warning for the platform.
		/// </summary>
		void LogWarning(string message);

		/// <summary>
		/// Checks if the compressed stream is supported.
		/// </summary>
		bool IsCompressedStreamSupported();

		/// <summary>
		/// Gets a compressed stream.
		/// </summary>
		Stream GetCompressedStream(Stream stream, CompressionMode compressionMode);

		/// <summary>
		/// Creates a platform webposter that can perform calls in the network.
		/// </summary>
		IWebPoster CreateWebPoster();

		/// <summary>
		/// Gets a platform stopwatch that can keep tracking when the app goes to standby on Windows Phone.
		/// </summary>
		IStopwatch GetStopwatch();

		/// <summary>
		/// Generates a hash from an input.
		/// </summary>
		string GenerateHash(string input);

		/// <summary>
		/// Emits an internal exception; this will allow platforms like Windows Desktop to
		/// process it instead of Windows Phone ignoring it.
		/// </summary>
		void EmitInternalException(Exception exception, bool disableInsights = false);
	}
}
