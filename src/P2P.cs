using System;
using System.Collections.Generic;

namespace VelteRo
{
    /// <summary>
    /// Другие лаунчеры, раздающие ту же версию игры.
    /// </summary>
    internal static class P2P
    {
        /// <summary>Адреса «host:port»; без связи — пустой список, раздача необязательна.</summary>
        public static List<string> Fetch(Api api, string seedId, string version)
        {
            var peers = new List<string>();
            try
            {
                var d = api.Call("/api/peers?version=" + Uri.EscapeDataString(version ?? "") + "&seed=" + Uri.EscapeDataString(seedId ?? ""), null);
                foreach (object o in J.Arr(d, "peers")) if (o != null) peers.Add(o.ToString());
            }
            catch (Exception) { }
            return peers;
        }
    }
}
