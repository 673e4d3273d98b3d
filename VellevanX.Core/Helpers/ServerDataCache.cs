using System.Collections.Concurrent;
using VellevanX.Core.Utility;

namespace Core.Helpers
{
    /// <summary>Data the pages keep between requests, for the life of the application.</summary>
    public partial class ServerDataCache
    {
        public sealed class Values
        {
            private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

            /// <summary>The value kept under a key, else the Pilot setting of that name; null when there is neither.</summary>
            public object this[string key]
            {
                get
                {
                    object value;
                    return values.TryGetValue(key, out value) ? value : Pilot.Access[key];
                }
                set { values[key] = value; }
            }
        }

        private static readonly ServerDataCache instance = new ServerDataCache();
        private readonly Values appValues = new Values();

        public static ServerDataCache Instance
        {
            get { return instance; }
        }

        public Values AppValues
        {
            get { return appValues; }
        }
    }
}
