/*
 * Keeps a string in memory and mirrors it to a disk image named by its id, storing the string
 * itself when DoNotHash is set and otherwise only a hash of it, so unchanged data can be detected
 * across runs. Update replaces the value only when the hash changes, then queues one delayed
 * write; updates made before that write runs are covered by it, and FlushedToDisk subscribers are
 * called after each write.
 */
using System;
using System.IO;

namespace Xamarin.InsightsCore
{
    internal class CachedString
    {
        public delegate void SavedEventHandler(object sender);

        private string hash;
        private string cache;
        private readonly string id;
        /// <summary>
        /// True while a delayed write is pending, so QueueFlush starts at most one pending write at
        /// a time; the continuation clears it on another thread.
        /// </summary>
        private volatile bool flushQueued;
        public readonly bool DoNotHash;
        private event SavedEventHandler SavedToDisk;

        /// <summary>
        /// The handler list is replaced with a compare-and-swap loop that retries until the field
        /// still holds the value it was built from, so concurrent subscribers don't lose each
        /// other's changes.
        /// </summary>
        public event SavedEventHandler FlushedToDisk
        {
            add
            {
                SavedEventHandler current = SavedToDisk;
                SavedEventHandler previous;

                do
                {
                    previous = current;
                    current = System.Threading.Interlocked.CompareExchange(ref SavedToDisk, (SavedEventHandler)Delegate.Combine(previous, value), previous);
                } while (current != previous);
            }
            remove
            {
                SavedEventHandler current = SavedToDisk;
                SavedEventHandler previous;
                do
                {
                    previous = current;
                    current = System.Threading.Interlocked.CompareExchange(ref SavedToDisk, (SavedEventHandler)Delegate.Remove(previous, value), previous);
                } while (current != previous);
            }
        }

        public CachedString(string id, bool doNotHash = false)
        {
            cache = "";
            DoNotHash = doNotHash;

            try
            {
                if (DoNotHash)
                {
                    cache = IOWriter.ReadDiskImage(id);
                }
                else
                {
                    // In hash mode only the stored hash is read back, so ToString returns an empty
                    // string until the first Update after construction.
                    hash = IOWriter.ReadDiskImage(id);
                }
            }
            catch (FileNotFoundException)
            {
                hash = "";
                cache = "";
            }

            flushQueued = false;
            this.id = id;
        }

        public override string ToString()
        {
            return cache;
        }

        public bool Update(string data)
        {
            if (!DoNotHash)
            {
                var newHash = ComputeHash(data);
                // A matching hash means this data is already recorded, so Update reports false and
                // nothing is written.
                if (String.Compare(newHash, hash, StringComparison.CurrentCulture) == 0)
                {
                    // no need to do anything
                    return false;
                }

                hash = newHash;
            }

            cache = data;
            QueueFlush();
            return true;
        }

        private void QueueFlush()
        {
            if (flushQueued)
            {
                return;
            }

            flushQueued = true;
            // The write runs one second later with the cache or hash current at that moment, so
            // several updates inside that second produce a single write.
            Utilities.Delay(1000).ContinueWith(task =>
            {
                IOWriter.WriteDiskImage(id, DoNotHash ? cache : hash);
                flushQueued = false;
                if (SavedToDisk != null)
                {
                    SavedToDisk(this);
                }
            });
        }

        private static string ComputeHash(string data)
        {
            return Device.PlatformServices.GenerateHash(data);
        }
    }
}
