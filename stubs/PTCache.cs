// STAND-IN for the host's cache (PTHostServices.PTCache), which the ProtectTools host keeps for its plug-ins.
// Here it is a dictionary in the process.
using System.Collections.Generic;

namespace PTHostServices
{
    public class PTCache
    {
        private static readonly Dictionary<string, string> s_dictCache = new Dictionary<string, string>();

        /// <summary>
        /// Reads the cached value of sKey: 0 when found, 1 when not.
        /// </summary>
        public static int CheckCache(string sKey, ref string sValue)
        {
            lock (s_dictCache)
            {
                string s;
                if (!s_dictCache.TryGetValue(sKey, out s))
                    return 1;
                sValue = s;
                return 0;
            }
        }

        public static int SetCache(string sValue, string sKey)
        {
            lock (s_dictCache)
            {
                s_dictCache[sKey] = sValue;
            }
            return 0;
        }
    }
}
