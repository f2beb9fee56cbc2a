/*
 * Keeps per-machine settings in one XML file: a base frequency per CPU, the original GPU driver
 * values captured per plan Guid, and named gaming tweak strings. Each entry is a child of the
 * root, found by element name plus a key attribute, and CPU and tweak names are stored only as
 * SHA-256 hashes. Mutating methods change the in-memory document and then call Save. If Save
 * throws, the caller undoes its change before rethrowing, so the document matches the file again.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace TorlaVo
{
    public class CustomerSettings
    {
        readonly string path;
        /// <summary>
        /// A null XmlResolver keeps Load from fetching external DTDs or entities named in the file.
        /// </summary>
        readonly XmlDocument data = new XmlDocument { XmlResolver = null };

        public CustomerSettings(string file)
        {
            path = file;
            // A missing file is not an error: an empty root is used in memory and nothing is
            // written until the first save. Any other root name is rejected, so a foreign XML file
            // is never overwritten.
            if (File.Exists(path))
            {
                data.Load(path);
                if (data.DocumentElement == null || data.DocumentElement.Name != "settings")
                    throw new InvalidDataException("Saved settings could not be read.");
            }
            else data.LoadXml("<settings/>");
        }

        public static CustomerSettings Open()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteMex Gaming");
            // The file name is the hash of the machine name, so each machine gets its own file.
            return new CustomerSettings(Path.Combine(folder, Key(Environment.MachineName) + ".xml"));
        }

        /// <summary>
        /// Returns 64 uppercase hex digits; BitConverter separates bytes with dashes, which Replace
        /// removes.
        /// </summary>
        static string Key(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }

        XmlElement Find(string type, string key)
        {
            foreach (XmlElement e in data.DocumentElement.ChildNodes)
                if (e.Name == type && e.GetAttribute("key") == key) return e;
            return null;
        }

        public uint? Base(string cpu)
        {
            XmlElement e = Find("base", Key(cpu));
            uint value;
            // Stored values outside 100 to 10000 MHz read as absent, so mhz="99" or a non-number
            // yields null rather than an error.
            return e != null && uint.TryParse(e.GetAttribute("mhz"), out value) && value >= 100 && value <= 10000 ? value : (uint?)null;
        }

        public void SaveBase(string cpu, uint value)
        {
            // Uses the same range as Base, so every saved value reads back; an existing entry for
            // the CPU is overwritten, not duplicated.
            if ((cpu ?? "").Trim().Length == 0 || value < 100 || value > 10000) throw new ArgumentException("Confirm a valid base frequency first.");
            XmlElement e = Find("base", Key(cpu));
            if (e == null)
            {
                e = data.CreateElement("base");
                e.SetAttribute("key", Key(cpu));
                data.DocumentElement.AppendChild(e);
            }
            e.SetAttribute("mhz", value.ToString());
            Save();
        }

        public Snapshot Original(Guid plan)
        {
            XmlElement e = Find("original", plan.ToString());
            if (e == null) return null;
            uint f, b;
            if (!uint.TryParse(e.GetAttribute("frequency"), out f) || !uint.TryParse(e.GetAttribute("boost"), out b) || b > 6)
                throw new InvalidDataException("The saved original settings are invalid.");
            bool hasBatteryFrequency = e.HasAttribute("batteryFrequency"), hasBatteryBoost = e.HasAttribute("batteryBoost");
            uint batteryFrequency, batteryBoost;
            // The battery attributes must be both present or both absent, and battery boost must
            // not exceed 6. The uint.Parse calls below cannot fail because this check already
            // parsed them.
            if (hasBatteryFrequency != hasBatteryBoost || (hasBatteryFrequency && (!uint.TryParse(e.GetAttribute("batteryFrequency"), out batteryFrequency) || !uint.TryParse(e.GetAttribute("batteryBoost"), out batteryBoost) || batteryBoost > 6)))
                throw new InvalidDataException("The saved battery settings are invalid.");
            return new Snapshot
            {
                Plan = plan,
                Frequency = f,
                Boost = b,
                BatteryFrequency = hasBatteryFrequency ? uint.Parse(e.GetAttribute("batteryFrequency")) : (uint?)null,
                BatteryBoost = hasBatteryBoost ? uint.Parse(e.GetAttribute("batteryBoost")) : (uint?)null
            };
        }

        /// <summary>
        /// Captures originals once per plan. Frequency and boost are written only when no entry
        /// exists, and battery values only when none are stored, so the first captured state is
        /// never overwritten. Example: an entry without battery attributes, given a value with both
        /// battery fields, gains just those two attributes; an identical second call returns
        /// without saving.
        /// </summary>
        public void Remember(Snapshot value)
        {
            // Reading first makes a malformed stored entry throw before anything changes.
            Snapshot existing = Original(value.Plan);
            XmlElement e = Find("original", value.Plan.ToString());
            var add = e == null;
            if (add)
            {
                e = data.CreateElement("original"); e.SetAttribute("key", value.Plan.ToString());
                e.SetAttribute("frequency", value.Frequency.ToString()); e.SetAttribute("boost", value.Boost.ToString());
                data.DocumentElement.AppendChild(e);
            }
            bool addBattery = value.BatteryFrequency.HasValue && value.BatteryBoost.HasValue && (existing == null || !existing.BatteryFrequency.HasValue);
            if (!add && !addBattery) return;
            if (addBattery)
            {
                e.SetAttribute("batteryFrequency", value.BatteryFrequency.Value.ToString());
                e.SetAttribute("batteryBoost", value.BatteryBoost.Value.ToString());
            }
            // On failure the added element or battery attributes are removed, leaving the document
            // as it was before the call.
            try { Save(); }
            catch
            {
                if (add) data.DocumentElement.RemoveChild(e);
                else if (addBattery)
                {
                    e.RemoveAttribute("batteryFrequency"); e.RemoveAttribute("batteryBoost");
                }
                throw;
            }
        }

        public string GamingTweak(string name)
        {
            XmlElement e = Find("gamingtweak", Key(name));
            return e == null ? null : e.GetAttribute("value");
        }

        public void SaveGamingTweak(string name, string value)
        {
            if ((name ?? "").Trim().Length == 0 || value == null) throw new ArgumentException("A saved gaming setting is required.");
            XmlElement e = Find("gamingtweak", Key(name));
            bool add = e == null;
            string previous = add ? null : e.GetAttribute("value");
            if (add) { e = data.CreateElement("gamingtweak"); e.SetAttribute("key", Key(name)); data.DocumentElement.AppendChild(e); }
            e.SetAttribute("value", value);
            try { Save(); }
            catch
            {
                if (add) data.DocumentElement.RemoveChild(e);
                else e.SetAttribute("value", previous);
                throw;
            }
        }

        public void ClearGamingTweak(string name)
        {
            XmlElement e = Find("gamingtweak", Key(name));
            if (e != null)
            {
                // The next sibling is remembered so a failed save reinserts the element at its old
                // position, not at the end.
                XmlNode following = e.NextSibling;
                data.DocumentElement.RemoveChild(e);
                try { Save(); }
                catch
                {
                    if (following == null) data.DocumentElement.AppendChild(e);
                    else data.DocumentElement.InsertBefore(e, following);
                    throw;
                }
            }
        }

        private void Save()
        {
            // Writes to a uniquely named temp file beside the target and then replaces or moves it
            // in, so a failed write leaves the previous file intact; finally deletes the temp only
            // if the swap did not consume it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                data.Save(temporary);
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
