using System;
using System.IO;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace TorlaVo
{
    public sealed class RegistryValueSnapshot
    {
        public bool Exists;
        public object Value;
        public RegistryValueKind Kind;
    }

    public sealed class CoreParkingSnapshot
    {
        public string Scheme;
        public uint Ac, Dc;
    }

    public sealed class PowerThrottlingSnapshot
    {
        // Restore removes the PowerThrottling key again when Apply had to create it.
        public bool KeyExists;
        public RegistryValueSnapshot PowerThrottlingOff;
    }

    public sealed class VisualEffectsSnapshot
    {
        // 1 is the current preset; a backup saved without the field reads 0.
        public int PresetVersion;
        public RegistryValueSnapshot[] Values;
    }

    public sealed class GamingRegistrySnapshot
    {
        public RegistryValueSnapshot[] Values;
    }

    /// <summary>
    /// Keeps the original value of each boost as a JSON file named after its card, so Restore
    /// still works after GarteMex restarts.
    /// </summary>
    public static class BoostBackupStore
    {
        static string PathOf(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaVo", "BoostBackups", name + ".json");
        }

        public static bool Exists(string name)
        {
            return File.Exists(PathOf(name));
        }

        public static T Load<T>(string name)
        {
            // Runs while the window is built, so a missing or unreadable backup reads as none.
            try { return Exists(name) ? new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(PathOf(name))) : default(T); }
            catch { return default(T); }
        }

        public static T Require<T>(string name)
        {
            if (!Exists(name)) throw new InvalidOperationException("No saved backup is available for " + name + ".");
            return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(PathOf(name)));
        }

        public static T Capture<T>(string name, Func<T> capture)
        {
            // The first backup is kept, so a second Apply never replaces the true original with an
            // already changed value.
            if (Exists(name)) return Require<T>(name);
            T value = capture();
            if (value == null) throw new InvalidOperationException("The current setting could not be read for " + name + ".");
            string path = PathOf(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written under a unique temporary name first, as CustomerSettings.Save does, so an
            // interrupted write never leaves a half-written backup.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(value));
                File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return value;
        }

        public static void Remove(string name)
        {
            try { File.Delete(PathOf(name)); }
            catch { }
        }
    }
}
