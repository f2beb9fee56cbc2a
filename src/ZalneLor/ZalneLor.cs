/*
 * Issues and checks machine-bound licenses. PcCode derives a fixed-format code from the Windows
 * installation id and the firmware UUID. Sign wraps a grant naming that code in JSON, signs its
 * UTF-8 bytes with an RSA private key, and packs payload and signature as Base64. Verify reverses
 * this with a public key, checking the signature before trusting any field and then requiring the
 * grant's code to equal the local one. ReadLicense and SaveLicense move license text to and from
 * disk under the same 32768-character limit used by Verify and the shared serializer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ZalneLor
{
/// <summary>
/// Grant fields are serialized under these property names. Verify accepts only Version 1, the fixed
/// Product, a non-empty GUID LicenseId, a well-formed PcCode, a non-blank Customer and a round-trip
/// IssuedUtc.
/// </summary>
public sealed class LicenseGrant
{
    public int Version { get; set; }
    public string Product { get; set; }
    public string LicenseId { get; set; }
    public string PcCode { get; set; }
    public string Customer { get; set; }
    public string Order { get; set; }
    public string IssuedUtc { get; set; }
}
/// <summary>
/// Payload is the Base64 of the exact signed UTF-8 JSON bytes, so verification checks those bytes
/// without re-serializing the grant.
/// </summary>
public sealed class SignedLicense
{
    public string Payload { get; set; }
    public string Signature { get; set; }
}
public static class LicenseCore
{
    public const string Product = "GarteMex Gaming&Work";
    /// <summary>
    /// The code is validated first, so only a well-formed code is placed, escaped, in the URL
    /// fragment.
    /// </summary>
    public static string PurchaseUrl(string pc)
    { if (!IsPcCode(pc)) throw new ArgumentException("Invalid PC code."); return "https://store.example/purchase#pc=" + Uri.EscapeDataString(pc); }
    public static string Resource(string name)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (s == null) throw new InvalidOperationException("The licensing configuration is missing.");
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
        }
    }
    public static byte[] ResourceBytes(string name)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            if (s == null) throw new InvalidOperationException("The signing key is missing.");
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }
    }
    /// <summary>
    /// Each call gives a fresh provider that the caller must dispose. PersistKeyInCsp false keeps
    /// an imported key out of a key container, and the 3072-bit size is replaced by that of the key
    /// FromXmlString imports.
    /// </summary>
    public static RSACryptoServiceProvider Rsa()
    { return new RSACryptoServiceProvider(3072, new CspParameters(24)) { PersistKeyInCsp = false }; }
    /// <summary>
    /// Accepts exactly the shape CodeForIdentity produces: the 6-character prefix plus 64 uppercase
    /// hex digits, 70 characters in all. Lowercase is rejected so codes compare ordinally.
    /// </summary>
    public static bool IsPcCode(string code)
    {
        if (code == null || !code.StartsWith("MBPC1-", StringComparison.Ordinal) || code.Length != 70) return false;
        for (int i = 6; i < code.Length; i++) if (!Uri.IsHexDigit(code[i]) || char.IsLower(code[i])) return false;
        return true;
    }
    /// <summary>
    /// Reads MachineGuid through the 64-bit registry view so a 32-bit process sees the same value,
    /// and throws if it is missing, unparsable or empty. The first usable firmware UUID from WMI is
    /// added, skipping empty and all-F values.
    /// </summary>
    public static string PcCode()
    {
        string machine = null;
        using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
            using (RegistryKey c = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) machine = c == null ? null : Convert.ToString(c.GetValue("MachineGuid"));
        }
        Guid parsedMachine;
        if (!Guid.TryParse(machine, out parsedMachine) || parsedMachine == Guid.Empty)
            throw new InvalidOperationException("Windows could not provide a stable PC identity. Activation is unavailable; contact support.");
        string firmware = "";
        using (var search = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
        using (var items = search.Get()) foreach (System.Management.ManagementObject item in items) using (item) {
            Guid value;
            if (Guid.TryParse(Convert.ToString(item["UUID"]), out value) && value != Guid.Empty && value.ToString("N") != new string('f', 32)) { firmware = value.ToString("D"); break; }
        }
        // Both GUIDs are re-rendered in "D" form, lowercase with hyphens, so differences in case
        // or braces in the sources do not change the code.
        return CodeForIdentity(parsedMachine.ToString("D"), firmware);
    }
    /// <summary>
    /// Hashes a versioned label, the installation id and the firmware id, joined by newlines, with
    /// SHA-256. The 32-byte digest becomes 64 uppercase hex digits once BitConverter's dashes are
    /// removed, giving the 70 characters that IsPcCode requires.
    /// </summary>
    public static string CodeForIdentity(string installation, string firmware)
    {
        if (string.IsNullOrWhiteSpace(installation)) throw new ArgumentException("PC identity is required.");
        using (SHA256 sha = SHA256.Create()) {
            string value = "GarteMex-PC-v1\n" + installation + "\n" + firmware;
            return "MBPC1-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }
    }
    /// <summary>
    /// Builds a version 1 grant with a new license id and the current UTC time in round-trip
    /// format, which matches the RoundtripKind parse in Verify. Customer length is checked before
    /// trimming, and a null order is stored as empty.
    /// </summary>
    public static string Sign(string privateKey, string pc, string customer, string order)
    {
        if (!IsPcCode(pc)) throw new ArgumentException("Paste the complete PC code from GarteMex.");
        if (string.IsNullOrWhiteSpace(customer) || customer.Length > 160) throw new ArgumentException("Enter a customer name (up to 160 characters).");
        if (order != null && order.Length > 160) throw new ArgumentException("The order reference is too long.");
        LicenseGrant grant = new LicenseGrant { Version = 1, Product = Product, LicenseId = Guid.NewGuid().ToString("D"), PcCode = pc,
            Customer = customer.Trim(), Order = order ?? "", IssuedUtc = DateTime.UtcNow.ToString("o") };
        byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(grant));
        byte[] signature;
        using (RSACryptoServiceProvider rsa = Rsa()) { rsa.FromXmlString(privateKey); signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")); }
        return Json.Serialize(new SignedLicense { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) });
    }
    /// <summary>
    /// Returns the grant only when the signature, every field rule and the PC match all hold. A PC
    /// mismatch surfaces as InvalidOperationException; any other InvalidOperationException raised
    /// inside also escapes unchanged. Every other failure, bad Base64 included, becomes one
    /// InvalidDataException.
    /// </summary>
    public static LicenseGrant Verify(string text, string publicKey, string pc)
    {
        if (text == null || text.Length > 32768) throw new InvalidDataException("This is not a valid GarteMex license file.");
        try {
            SignedLicense file = Json.Deserialize<SignedLicense>(text);
            if (file == null) throw new InvalidDataException();
            byte[] payload = Convert.FromBase64String(file.Payload), signature = Convert.FromBase64String(file.Signature);
            using (RSACryptoServiceProvider rsa = Rsa()) {
                rsa.FromXmlString(publicKey);
                // A key blob carrying private parts is refused, so only a public key is accepted.
                if (!rsa.PublicOnly) throw new InvalidDataException();
                // The signature is checked before parsing, so no field is read from unsigned
                // bytes.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException();
            }
            LicenseGrant grant = Json.Deserialize<LicenseGrant>(Encoding.UTF8.GetString(payload));
            Guid guid; DateTime issued;
            if (grant == null || grant.Version != 1 || grant.Product != Product || !Guid.TryParse(grant.LicenseId, out guid) || guid == Guid.Empty || !IsPcCode(grant.PcCode) || string.IsNullOrWhiteSpace(grant.Customer) || !DateTime.TryParse(grant.IssuedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out issued)) throw new InvalidDataException();
            if (!string.Equals(grant.PcCode, pc, StringComparison.Ordinal)) throw new InvalidOperationException("This license belongs to another PC. Request a license using the PC code shown here.");
            return grant;
        } catch (InvalidOperationException) { throw; } catch { throw new InvalidDataException("The license is invalid or has been changed. Import the original file supplied by GarteMex."); }
    }
    /// <summary>
    /// File size is checked before reading, so oversized files are refused without loading them.
    /// </summary>
    public static string ReadLicense(string path)
    { if (new FileInfo(path).Length > 32768) throw new InvalidDataException("The selected file is not a GarteMex license."); return File.ReadAllText(path); }
    /// <summary>
    /// Writes to a uniquely named temp file beside the target, then swaps it in with File.Replace,
    /// or moves it when no target exists, so a failed write does not truncate an existing license.
    /// The finally removes the temp file only if the swap left it behind. The text is written as
    /// UTF-8 without a byte order mark.
    /// </summary>
    public static void SaveLicense(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// One shared serializer whose MaxJsonLength equals the 32768-character limit applied to
    /// license text.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32768 };
}
}
