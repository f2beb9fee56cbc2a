/*
 * Applies and undoes single per-user registry preferences under HKEY_CURRENT_USER, each described
 * by an AdvancedDebloatChoice. Apply reads the current value and saves it as a snapshot through
 * BoostBackupStore under a name derived from the choice Id. It then writes the desired value and
 * reads it back to confirm. Restore loads that snapshot, writes the original back (deleting the
 * value if it was absent) and drops the backup only after a matching read-back. Status and Managed
 * are read-only checks, and Managed also blocks Apply and Restore for policy-controlled Edge
 * choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;

namespace TorlaVo
{
    /// <summary>
    /// Backup record saved by Apply; Id, Path and Name let Restore reject a snapshot recorded for a
    /// different choice, and Original holds the pre-change value state, including absence.
    /// </summary>
    public sealed class AdvancedDebloatSnapshot
    {
        public string Id;
        public string Path;
        public string Name;
        public RegistryValueSnapshot Original;
    }

    public sealed class AdvancedDebloatChoice
    {
        public string Id;
        public string Category;
        public string Title;
        public string Description;
        public string Path;
        public string Name;
        /// <summary>
        /// When Uri is set the choice is only reported as a guided control, and Apply refuses it.
        /// </summary>
        public string Uri;
        public int Value;
        public string TextValue;
        /// <summary>
        /// Only choices with Edge set are checked against Edge policy keys by Managed.
        /// </summary>
        public bool Edge;
        /// <summary>
        /// TextValue decides the type: null means a DWORD taken from Value, otherwise a string
        /// value, and Desired follows the same rule.
        /// </summary>
        public RegistryValueKind Kind { get { return TextValue == null ? RegistryValueKind.DWord : RegistryValueKind.String; } }
        public object Desired { get { return TextValue == null ? (object)Value : TextValue; } }
    }

    public static class AdvancedDebloatStore
    {
        /// <summary>
        /// The backup slot depends only on Id, so two choices sharing an Id would share one backup.
        /// </summary>
        public static string BackupName(AdvancedDebloatChoice item)
        {
            return "AdvancedDebloat_" + item.Id;
        }

        /// <summary>
        /// Environment expansion is disabled so expandable strings compare as stored text; a
        /// missing key or value yields Exists false with DWord as a placeholder Kind.
        /// </summary>
        private static RegistryValueSnapshot Read(string path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                bool exists = key != null && key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase);
                return new RegistryValueSnapshot
                {
                    Exists = exists,
                    Value = exists ? key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) : null,
                    Kind = exists ? key.GetValueKind(name) : RegistryValueKind.DWord
                };
            }
        }

        /// <summary>
        /// Opens the existing key with only query and set rights, creating it only when OpenSubKey
        /// returns null; the caller disposes the returned key.
        /// </summary>
        private static RegistryKey OpenForValueWrite(string path)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.SetValue);
            return key ?? Registry.CurrentUser.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);
        }

        /// <summary>
        /// When wanted.Exists is false the value is deleted; a missing key or value is ignored
        /// because DeleteValue is told not to throw. Access or security errors go to
        /// WriteWithApproval instead of propagating.
        /// </summary>
        private static void WriteValue(AdvancedDebloatChoice item, RegistryValueSnapshot wanted)
        {
            try
            {
                if (wanted.Exists)
                {
                    using (RegistryKey key = OpenForValueWrite(item.Path))
                        key.SetValue(item.Name, wanted.Value, wanted.Kind);
                }
                else
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(item.Path, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.SetValue))
                        if (key != null) key.DeleteValue(item.Name, false);
                }
            }
            catch (UnauthorizedAccessException)
            {
                WriteWithApproval(item, wanted);
            }
            catch (System.Security.SecurityException)
            {
                WriteWithApproval(item, wanted);
            }
        }

        private static void WriteWithApproval(AdvancedDebloatChoice item, RegistryValueSnapshot wanted)
        {
            // Any result not starting with "APPLIED:" becomes an exception carrying the helper's
            // text.
            string result = PcBoostTools.WriteAdvancedPreference(item.Path, item.Name, wanted);
            if (!result.StartsWith("APPLIED:", StringComparison.Ordinal))
                throw new InvalidOperationException(result + " The saved Restore backup is retained.");
        }

        /// <summary>
        /// Two missing values count as equal whatever their Kind or Value; existing values must
        /// match in both kind and value.
        /// </summary>
        private static bool Same(RegistryValueSnapshot a, RegistryValueSnapshot b)
        {
            return a.Exists == b.Exists && (!a.Exists || (a.Kind == b.Kind && object.Equals(a.Value, b.Value)));
        }

        /// <summary>
        /// Looks in both the machine and user Edge policy keys for a value with the choice's Name,
        /// matched case-insensitively.
        /// </summary>
        public static bool Managed(AdvancedDebloatChoice item)
        {
            if (!item.Edge) return false;
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                using (RegistryKey policy = root.OpenSubKey(@"Software\Policies\Microsoft\Edge"))
                    if (policy != null && policy.GetValueNames().Contains(item.Name, StringComparer.OrdinalIgnoreCase))
                        return true;
            return false;
        }

        /// <summary>
        /// Checks run in this order: guided URI, policy, missing value, type mismatch, then value
        /// mismatch. For example, a DWORD choice with Value 0 that finds a stored DWORD 1 reports
        /// "Different preference saved".
        /// </summary>
        public static string Status(AdvancedDebloatChoice item)
        {
            if (item.Uri != null) return "Guided control · change and undo in Settings";
            if (Managed(item)) return "Managed policy · use your administrator's settings";
            RegistryValueSnapshot current = Read(item.Path, item.Name);
            if (!current.Exists) return item.Edge ? "Browser default · not configured by GarteMex" : "Windows default · preference not explicitly set";
            if (current.Kind != item.Kind) return "Different value type · review before changing";
            if (!object.Equals(current.Value, item.Desired)) return "Different preference saved";
            return item.Edge ? "Recommended preference saved · check Edge for effective state" : "Selected preference saved";
        }

        public static void Apply(AdvancedDebloatChoice item)
        {
            if (item.Uri != null || Managed(item)) throw new InvalidOperationException("This setting must be reviewed in its own settings page.");
            RegistryValueSnapshot old = Read(item.Path, item.Name);
            // A type mismatch throws before any backup is taken, so nothing is changed.
            if (old.Exists && old.Kind != item.Kind) throw new InvalidOperationException("The existing value has an unexpected type. No changes were made.");
            // If the value already holds the desired setting, nothing is backed up or written.
            if (old.Exists && object.Equals(old.Value, item.Desired)) return;

            // The backup is captured before the write so Restore can return to the prior state,
            // including the value being absent.
            BoostBackupStore.Capture(BackupName(item), () => new AdvancedDebloatSnapshot { Id = item.Id, Path = item.Path, Name = item.Name, Original = old });
            WriteValue(item, new RegistryValueSnapshot { Exists = true, Value = item.Desired, Kind = item.Kind });
            // This read-back confirms the write; on failure the backup stays available for
            // Restore.
            RegistryValueSnapshot now = Read(item.Path, item.Name);
            if (!now.Exists || now.Kind != item.Kind || !object.Equals(now.Value, item.Desired))
                throw new InvalidOperationException("Windows did not confirm the saved preference. The original backup is retained.");
        }

        public static void Restore(AdvancedDebloatChoice item)
        {
            // The policy check comes first so that no backup is consumed while a policy would
            // override the restored value.
            if (Managed(item)) throw new InvalidOperationException("A mandatory policy now controls this setting. The saved backup is retained.");
            var stored = BoostBackupStore.Require<AdvancedDebloatSnapshot>(BackupName(item));
            // Guards against restoring a snapshot that was recorded for a different path or name
            // under the same backup name.
            if (stored.Id != item.Id || stored.Path != item.Path || stored.Name != item.Name || stored.Original == null)
                throw new InvalidOperationException("The restore backup does not match this setting. No changes were made.");
            WriteValue(item, stored.Original);
            if (!Same(Read(item.Path, item.Name), stored.Original))
                throw new InvalidOperationException("The original value could not be verified. The backup is retained.");
            // The backup is removed only after the read-back matches the original; any earlier
            // throw leaves it in place.
            BoostBackupStore.Remove(BackupName(item));
        }
    }
}
