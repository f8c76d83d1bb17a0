/*
 * Packs an endpoint, an API revision number and a payload string into a read-only value whose
 * equality, hash and text form cover all three fields, and builds a request path from it for a
 * given key.
 */
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    internal class ApiBlob
    {
        public readonly int ApiRevision;

        public readonly string DataString;

        public readonly string Endpoint;

        public ApiBlob(string endpoint, int apiRevision, string dataString)
        {
            this.DataString = dataString;
            this.ApiRevision = apiRevision;
            this.Endpoint = endpoint;
        }

        /// <summary>
        /// Hashes the three fields joined as one string, so two blobs that Equals calls equal
        /// always share a hash; endpoint "a", revision 2 and data "x" hash the text "a2x".
        /// </summary>
        public override int GetHashCode()
        {
            return (this.Endpoint + this.ApiRevision + this.DataString).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var blob = obj as ApiBlob;
            return blob != null && blob.Endpoint == this.Endpoint && blob.ApiRevision == this.ApiRevision && blob.DataString == this.DataString;
        }

        public override string ToString()
        {
            return string.Format("{0}({1}): {2}", this.Endpoint, this.ApiRevision, this.DataString);
        }

        /// <summary>
        /// Endpoint "e", key "k" and revision 3 give "e?apikey=k&amp;apiRevision=3"; the key is
        /// inserted as given, without escaping.
        /// </summary>
        public string GetApiPath(string apiKey)
        {
            return string.Format("{0}?apikey={1}&apiRevision={2}", this.Endpoint, apiKey, this.ApiRevision);
        }
    }
}
