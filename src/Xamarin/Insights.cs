/*
 * Public static facade of the SDK. Initialize installs a new PlatformServices and initializes the
 * shared Core, and every other member forwards to Device or Device.Core. IsInitialized and the
 * Disable switches can be used before Initialize, because the disable values are stored and
 * applied later. Most other members throw until Initialize has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.InsightsCore;

namespace Xamarin
{
    public static class Insights
    {
        /// <summary>
        /// A second call replaces PlatformServices, but Core.Initialize ignores repeat calls, so
        /// the first api key and WebApi stay in use.
        /// </summary>
        public static void Initialize(string apiKey, string versionIdentifier, string appIdentifier, string cacheDirectoryOverride = null)
        {
            Device.PlatformServices = new PlatformServices(versionIdentifier, appIdentifier, cacheDirectoryOverride);
            Device.Core.Initialize(apiKey);
        }

        public static void Terminate()
        {
            // Acts only when the services are the concrete PlatformServices and does nothing
            // otherwise. Like every read of Device.PlatformServices, it throws before Initialize.
            var services = Device.PlatformServices as PlatformServices;
            if (services != null)
            {
                services.EmitTerminating();
            }
        }

        public static bool IsSuspended
        {
            get { return Device.PlatformServices.IsBackgrounded(); }
            set
            {
                // The background state is changed only through the concrete PlatformServices, so
                // other implementations ignore the setter.
                var services = Device.PlatformServices as PlatformServices;
                if (services != null)
                {
                    services.SetBackgroundState(value);
                }
            }
        }

        public static bool IsInitialized
        {
            get { return Device.PlatformServiceExists; }
        }

        /// <summary>
        /// Held in a static field on Device, so it works before Initialize.
        /// </summary>
        public static CollectionTypes DisableCollectionTypes
        {
            get { return Device.DisabledCollectionTypes; }
            set { Device.DisabledCollectionTypes = value; }
        }

        public static bool DisableCollection
        {
            get { return Device.Core.DisableCollection; }
            set { Device.Core.DisableCollection = value; }
        }

        /// <summary>
        /// Before Initialize the value is only stored; Core applies it to the network availability
        /// when it initializes.
        /// </summary>
        public static bool DisableDataTransmission
        {
            get { return Device.Core.DisableDataCommunication; }
            set { Device.Core.DisableDataCommunication = value; }
        }

        public static bool DisableExceptionCatching
        {
            get { return Device.Core.DisableExceptionCatching; }
            set { Device.Core.DisableExceptionCatching = value; }
        }

        /// <summary>
        /// Requires Initialize, because Core reads WebApi without a null check.
        /// </summary>
        public static bool ForceDataTransmission
        {
            get { return Device.Core.ForceDataCommunication; }
            set { Device.Core.ForceDataCommunication = value; }
        }

        public static void Identify(string uid, IDictionary<string, string> table)
        {
            Device.Core.Identify(uid, table);
        }

        public static void Identify(string uid, string key, string value)
        {
            Device.Core.Identify(uid, key, value);
        }

        public static void Track(string trackIdentifier, IDictionary<string, string> table = null)
        {
            Device.Core.Track(trackIdentifier, table);
        }

        /// <summary>
        /// May return null when collection is disabled, so check before using the handle.
        /// </summary>
        public static ITrackHandle TrackTime(string identifier, IDictionary<string, string> table = null)
        {
            return Device.Core.TrackTime(identifier, table);
        }

        /// <summary>
        /// Core ignores a null exception.
        /// </summary>
        public static void Report(Exception exception = null, ReportSeverity warningLevel = ReportSeverity.Warning)
        {
            Device.Core.Report(exception, warningLevel);
        }

        public static void Report(Exception exception, IDictionary extraData, ReportSeverity warningLevel = ReportSeverity.Warning)
        {
            Device.Core.Report(exception, extraData, warningLevel);
        }

        public static void Report(Exception exception, string key, string value, ReportSeverity warningLevel = ReportSeverity.Warning)
        {
            Device.Core.Report(exception, key, value, warningLevel);
        }

        /// <summary>
        /// Values are bit flags, so they combine; HardwareInfo | Locale gives 10.
        /// </summary>
        [Flags]
        public enum CollectionTypes
        {
            None = 0,
            Jailbroken = 1,
            HardwareInfo = 2,
            NetworkInfo = 4,
            Locale = 8,
            OSInfo = 16,
        }

        /// <summary>
        /// String keys for Identify tables; each constant's value equals its name.
        /// </summary>
        public static class Traits
        {
            public const string Address = "Address";
            public const string Age = "Age";
            public const string Avatar = "Avatar";
            public const string DateOfBirth = "DateOfBirth";
            public const string CreatedAt = "CreatedAt";
            public const string Description = "Description";
            public const string Email = "Email";
            public const string FirstName = "FirstName";
            public const string Gender = "Gender";
            public const string LastName = "LastName";
            public const string Name = "Name";
            public const string Phone = "Phone";
            public const string Website = "Website";
        }
    }
}
