using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelteRo
{
    /// <summary>
    /// Адрес игрового сервера для этой машины и строка о нём в системном hosts.
    /// </summary>
    internal static class Hosts
    {
        static string HostsFile
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("VELTERO_HOSTS");
                if (!string.IsNullOrEmpty(env)) return env;
                return Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\drivers\etc\hosts");
            }
        }

        static bool Mine(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip)) return true;
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(ip)));
        }

        /// <summary>IPv4-адрес сервера; своя машина — 127.0.0.1, не найденное имя — как есть.</summary>
        public static string ForThisMachine(string host)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip)) return Mine(ip) ? "127.0.0.1" : host;
            bool own = string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
            string addr = "127.0.0.1";
            if (!own)
            {
                IPAddress[] all;
                try { all = Dns.GetHostAddresses(host); } catch (Exception) { return host; }
                if (!all.Any(Mine))
                {
                    IPAddress v4 = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (v4 == null) return host;
                    addr = v4.ToString();
                }
            }
            // Клиент игры ходит по имени: пишем его ipv4 в hosts, прежнюю строку для имени заменяем.
            try
            {
                string path = HostsFile;
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                lines.RemoveAll(l => !l.TrimStart().StartsWith("#") &&
                    l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Contains(host, StringComparer.OrdinalIgnoreCase));
                lines.Add(addr + " " + host);
                File.WriteAllLines(path, lines);
            }
            catch (Exception) { }
            return addr;
        }
    }
}
