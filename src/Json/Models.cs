/*
 * Declares the payload shapes serialized with TinyJson and queued as journal entries. Envelope
 * stamps each with a device id, app and client version and a Unix timestamp, and subclasses add
 * crash blobs, device info, exceptions, identities and tracked events. Fields carry JsonFieldType
 * tags naming the collection category they belong to, and JsonIgnore hides the internal API
 * revision. Exception reports capture app and device state when built, while logs, assemblies and
 * extra data are fetched from the platform each time they are read.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore.Json
{
	class AppState
	{
		/// <summary>
		/// Every member here is tagged OSInfo, placing the whole app state in that collection
		/// category.
		/// </summary>
		[JsonFieldType (Xamarin.Insights.CollectionTypes.OSInfo)]
		public bool Backgrounded;

		[JsonFieldType (Xamarin.Insights.CollectionTypes.OSInfo)]
		public long MemoryUse;

		[JsonFieldType (Xamarin.Insights.CollectionTypes.OSInfo)]
		public string Orientation;
	}

	class Envelope
	{
		[JsonIgnore]
		public readonly int ApiRevision;
		public readonly string AppVersion;
		public readonly string ClientVersion;
		public readonly string DeviceId;
		public readonly int Timestamp;

		Envelope (string uniqueDeviceId, int apiRevision)
		{
			this.DeviceId = uniqueDeviceId;
			// Each subclass revision is offset by 2: CrashBlob, Identity and Track pass 1 and get
			// 3, DeviceInfo passes 3 and gets 5, RawException passes 7 and gets 9.
			this.ApiRevision = apiRevision + 2;
		    this.Timestamp = Utilities.GetUnixTimestamp ();
		    this.ClientVersion = "1.7.0";
			this.AppVersion = Device.PlatformServices.GetAppVersion ();
		}
		/// <summary>
		/// Subclasses reach the device id only through Device.Id; the two-argument constructor is
		/// private.
		/// </summary>
		protected Envelope (int apiRevision) : this (Device.Id, apiRevision)
		{
		}

		public override string ToString ()
		{
			return TinyJson.Serialize (this, 16, JsonDebug.Disabled);
		}
	}

	class CrashBlob : Envelope
	{
		public byte[] Blob;
		public string BlobType;

		public CrashBlob (byte[] blob, string type) : base (1)
		{
			this.Blob = blob;
			this.BlobType = type;
		}
	}

	class DeviceInfo : Envelope
	{
		public DeviceInfoData DeviceInfoData;

		/// <summary>
		/// Private, and leaves DeviceInfoData null.
		/// </summary>
		DeviceInfo () : base(3)
		{
		}

		public DeviceInfo (DeviceInfoData data) : base(3)
		{
			this.DeviceInfoData = data;
		}
	}

	class DeviceResolution
	{
		/// <summary>
		/// Defaults of 800 by 600 apply when a platform leaves them unset.
		/// </summary>
		public float Height = 800.0f;
		public float Width = 600.0f;

		public override string ToString ()
		{
			// The defaults give "600x800".
			return Width + "x" + Height;
		}
	}

	class DeviceInfoData
	{
		public string ApplicationID;

		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]
		public Drive[] Drives;

		[JsonFieldType(Insights.CollectionTypes.Jailbroken)]
		public bool Jailbroken;

		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]
		public string Manufacturer;

		[JsonFieldType(Insights.CollectionTypes.NetworkInfo)]
		public string MobileOperator;

		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]
		public string Model;

		public string OS; /* No Private Information */

		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]
		public DeviceResolution PhysicalSize;

		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]
		public DeviceResolution Resolution;

		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]
		public long TotalMemory;

		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]
		public int CpuCount;

		[JsonFieldType(Insights.CollectionTypes.Locale)]
		public string Locale;

		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]
		public string Version;
		
		internal string GetRepresentation ()
		{
			return TinyJson.Serialize (this, 0, JsonDebug.Disabled);
		}
	}

	public class Drive
	{
		public string Name;
		public long Size;
	}

	class DeviceState
	{
		[JsonFieldType(Insights.CollectionTypes.OSInfo)]
		public float BatteryLevel;

		[JsonFieldType(Insights.CollectionTypes.OSInfo)]
		public bool Charging;

		[JsonFieldType(Insights.CollectionTypes.OSInfo)]
		public string DeviceOrientation; 

		[JsonFieldType(Insights.CollectionTypes.OSInfo)]
		public long FreeSpace;

		[JsonFieldType(Insights.CollectionTypes.OSInfo)]
		public long MemoryUse;

		[JsonFieldType(Insights.CollectionTypes.NetworkInfo)]
		public string MobileOperator;

		[JsonFieldType(Insights.CollectionTypes.NetworkInfo)]
		public string NetworkState;

		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]
		public long TotalMemory;
	}

	class Log
	{
		public readonly bool IsBinary;
		public readonly string Contents;
		public readonly long Timestamp;
		public readonly string Name;

		public Log (string name, long timestamp, string contents, bool isBinary)
		{
			this.Name = name;
			this.Timestamp = timestamp;
			this.Contents = contents;
			this.IsBinary = isBinary;
		}
	}

	class RawException : Envelope
	{
		public AppState AppState;
		public DeviceState DeviceState;
		public ExceptionMessage RawStackTrace;
		public string Source;

		/// <summary>
		/// Private, so instances come from GetRawException, which also fills in the state fields.
		/// </summary>
		RawException (Exception exception, ReportSeverity warningLevel = ReportSeverity.Warning) : base(7)
		{
			RawStackTrace = new ExceptionMessage (exception, warningLevel);
			Source = "";
		}

		public static Task<RawException> GetRawExceptionAsync (Exception exception, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			// Runs the blocking state queries on a thread-pool task so the caller need not wait.
			return Task.Factory.StartNew (() => {
				return GetRawException (exception, warningLevel);
			});
		}

		public static RawException GetRawException (Exception exception, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			// Both calls block until the platform returns app and device state, captured at report
			// time.
			return new RawException (exception, warningLevel) {
				AppState = Device.PlatformServices.GetAppStateBlocking (),
				DeviceState = Device.PlatformServices.GetDeviceStateBlocking (),
			};
		}

	}

	class ExceptionMessage
	{
		public readonly Exception BaseException;
		private readonly ReportSeverity warningLevel;

		public string WarningLevel
		{
			get
			{
				// Error maps to "error"; Warning and any other severity map to "warning".
				switch(warningLevel)
				{
					case ReportSeverity.Warning:
						return "warning";
					case ReportSeverity.Error:
						return "error";
					default:
						return "warning";
				}

			}
		}

		public ExceptionMessage(Exception baseException) : this(baseException, ReportSeverity.Warning)
		{
		}

		public ExceptionMessage(Exception baseException, ReportSeverity warningLevel)
		{
			this.BaseException = baseException;
			this.warningLevel = warningLevel;
		}

		public IDictionary GatheredData {
			get {
				// Computed on each read from the platform exception processor, not stored at
				// construction.
				return Device.PlatformServices.GetExceptionProcessor ().GatherExtraDataForException (this.BaseException);
			}

		}

		public IEnumerable<Log> Logs
		{
			get
			{
				return Device.PlatformServices.GetExceptionProcessor().GatherLogs();
			}
		}

		public IEnumerable<Assembly> Assemblies {
			get {
				return Device.PlatformServices.GetAssemblies();
			}
		}
	}

	class Identity : Envelope
	{
		public string Identifier;

		public IDictionary<string, string> Traits;

		/// <summary>
		/// Traits is stored by reference, so later changes to the caller's dictionary show up in
		/// this Identity.
		/// </summary>
		public Identity(string identifier, IDictionary<string, string> traits) : base(1)
		{
			Traits = traits;
			Identifier = identifier;
		}

		internal string GetRepresentation()
		{
			// Copies Traits so the stored dictionary is not modified; a trait already named
			// x-xamarin-identifier is overwritten by Identifier, and null Traits throws
			// ArgumentNullException.
			Dictionary<string, string> payload = new Dictionary<string, string> (Traits);
			payload["x-xamarin-identifier"] = Identifier;
			return TinyJson.Serialize(payload, 0, JsonDebug.Disabled); 
		}
	}

	class Track : Envelope
	{
		public IDictionary<string, string> Properties;
		public string TrackId;

		public Track (string trackId, IDictionary<string, string> properties) : base(1)
		{
			Properties = properties;
			TrackId = trackId;
		}
	}
}
