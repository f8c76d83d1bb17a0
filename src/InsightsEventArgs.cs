/*
 * Event argument types the platform layer raises to Core. They carry exceptions along with a flag
 * that can silently disable the SDK, raw crash blobs with a type label, and network state changes.
 */
using System;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    internal class PortableUnhandledExceptionEventArgs : EventArgs
    {
        /// <summary>
        /// When true, Core.HandleInternalException sets its silent-disable flag and all later Core
        /// work is skipped.
        /// </summary>
        public bool DisableInsights = false;
        public PortableUnhandledExceptionEventArgs(Exception exception) : this(exception, false)
        {
            
        }

        public PortableUnhandledExceptionEventArgs(Exception exception, bool disableInsights)
        {
            Exception = exception;
            DisableInsights = disableInsights;
        }

        /// <summary>
        /// Leaves Exception null and DisableInsights false.
        /// </summary>
        public PortableUnhandledExceptionEventArgs()
        {

        }
        public Exception Exception { get; set; }
    }

    internal class PortableCrashBlobEventArgs : EventArgs
    {
        public PortableCrashBlobEventArgs(byte[] blob, string type)
        {
            Blob = blob;
            BlobType = type;
        }

        public byte[] Blob { get; set; }
        public string BlobType { get; set; }
    }

	internal class FuzzyNetworkChangeEventArgs : EventArgs
    {
		public readonly FuzzyNetworkState State;
		public FuzzyNetworkChangeEventArgs(FuzzyNetworkState state)
        {   
            State = state;
        }
    }
}
