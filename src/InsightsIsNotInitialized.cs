using System;

namespace Xamarin.InsightsCore
{
    internal class InsightsIsNotInitialized : Exception
    {
        public InsightsIsNotInitialized()
        {
            // This space intentionally left blank.
        }
    }
}
