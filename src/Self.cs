using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace VelteRo
{
    /// <summary>
    /// Сам лаунчер: его файл, ссылки veltero: и проверка, не запущена ли игра.
    /// </summary>
    internal static class Self
    {
        public static string ExePath { get { return typeof(Self).Assembly.Location; } }

        public static string Sha() { return Updater.FileSha(ExePath); }

        /// <summary>Убирает «.old», оставшийся после замены exe.</summary>
        public static void CleanupOld()
        {
            try { File.Delete(ExePath + ".old"); } catch (Exception) { }
        }

        public static bool GameRunning() { return Process.GetProcessesByName("Nurien").Length > 0; }

        /// <summary>Ссылки veltero:… открывают лаунчер (для текущего пользователя).</summary>
        public static void RegisterProtocol(string exe)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\veltero"))
            {
                k.SetValue("", "URL:Club VelteRo");
                k.SetValue("URL Protocol", "");
                using (RegistryKey c = k.CreateSubKey(@"shell\open\command"))
                    c.SetValue("", "\"" + (exe ?? ExePath) + "\" \"%1\"");
            }
        }
    }
}
