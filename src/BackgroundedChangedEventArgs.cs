/*
 * Event payload whose single flag tells whether the app is now in the background.
 */
using System;

namespace Xamarin.InsightsCore
{
    internal class BackgroundedChangedEventArgs : EventArgs
    {
        public bool IsBackgrounded;

        public BackgroundedChangedEventArgs(bool isBackgrounded)
        {
            IsBackgrounded = isBackgrounded;
        }
    }
}
