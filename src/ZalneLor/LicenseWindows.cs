/*
 * Provides the Windows Forms dialogs for offline licensing: a customer-side activation dialog and
 * an owner-side tool that signs license files for a given PC code. Both derive from a dark-themed
 * base form whose helpers place full-width labels, fields and buttons at fixed coordinates.
 * Activation checks a saved license against an embedded public key and this machine's PC code, and
 * opens the dialog only when that check fails. The owner tool keeps its RSA private key in a
 * password-sealed file, which SigningBackup decrypts into memory before any license can be signed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZalneLor;

namespace ZalneLor
{
    /// <summary>
    /// Each helper adds its control to Controls immediately, so callers keep only the references
    /// they need later. The 24-pixel left margin plus the 612-pixel width leaves a matching
    /// 24-pixel right margin inside the 660-pixel client width.
    /// </summary>
    public class LicenseWindow : Form
    {
        public LicenseWindow(string title)
        {
            Text = title;
            ClientSize = new Size(660, 460);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(17, 20, 37);
            ForeColor = System.Drawing.Color.White;
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        }
        protected readonly Color Muted = Color.FromArgb(185, 194, 218);
        protected Label Label(string text, int y, int height) { var l = new Label { Text = text, Location = new Point(24, y), Size = new Size(612, height), ForeColor = Muted }; Controls.Add(l); return l; }
        protected TextBox Field(int y, bool readOnly) { var t = new TextBox { Location = new Point(24, y), Size = new Size(612, 28), ReadOnly = readOnly, BackColor = System.Drawing.Color.FromArgb(30, 34, 54), ForeColor = System.Drawing.Color.White }; Controls.Add(t); return t; }
        protected Button Action(string text, int x, int y, int width) { var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 38), BackColor = System.Drawing.Color.FromArgb(92, 66, 212), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat }; b.FlatAppearance.BorderSize = 0; Controls.Add(b); return b; }
        protected void Error(Exception error) { MessageBox.Show(this, error.Message, "GarteMex licensing", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    /// <summary>
    /// Closes with DialogResult.OK only after an imported license verifies and is saved; the Close
    /// button or Escape gives Cancel.
    /// </summary>
    public sealed class ActivationWindow : LicenseWindow
    {
        readonly string pc, publicKey, path; readonly Label feedback;
        /// <summary>
        /// The click handlers below write to feedback, which is assigned last; this works because
        /// handlers only run after the constructor has finished and the form is shown.
        /// </summary>
        public ActivationWindow(string code, string key, string licensePath, string previousError) : base("Activate GarteMex Gaming&Work")
        {
            pc = code; publicKey = key; path = licensePath;
            ClientSize = new Size(660, 530);
            var title = Label("Activate your GarteMex", 26, 40); title.Font = new Font("Segoe UI Semibold", 20); title.ForeColor = System.Drawing.Color.White;
            Label("1. Buy a license for this PC, or copy the code to buy on the website.", 88, 34);
            var pcBox = Field(126, true); pcBox.Text = pc; pcBox.Font = new Font("Consolas", 9f); pcBox.AccessibleName = "Your PC code";
            var copy = Action("Copy PC code", 24, 171, 180); copy.Click += (_, __) => { try { Clipboard.SetText(pc); feedback.Text = "PC code copied."; } catch (Exception error) { Error(error); } };
            var buy = Action("Buy License", 220, 171, 200); buy.Click += (_, __) => { try { Process.Start(new ProcessStartInfo(LicenseCore.PurchaseUrl(pc)) { UseShellExecute = true }); } catch (Exception error) { Error(error); } };
            var mail = Action("Email Support", 24, 450, 260); mail.Click += (_, __) => { try { Process.Start(new ProcessStartInfo("mailto:support@helpdesk.example") { UseShellExecute = true }); } catch (Exception error) { Error(error); } };
            var copyMail = Action("Copy Support Email", 300, 450, 336); copyMail.Click += (_, __) => { try { Clipboard.SetText("support@helpdesk.example"); feedback.Text = "Support email copied."; } catch (Exception error) { Error(error); } };
            Label("Support: support@helpdesk.example", 498, 24);
            Label("2. After payment, download the license attached to your email.\nClick Import License below. Once activated, GarteMex works offline.", 232, 55);
            // The license is verified against the public key and this PC code before SaveLicense
            // runs, so a rejected file never replaces the stored one; a failure shows in both the
            // feedback label and a message box.
            var import = Action("Import License", 24, 309, 200);
            import.Click += (_, __) => { using (var dialog = new OpenFileDialog { Filter = "GarteMex license (*.gartemexlicense)|*.gartemexlicense", Title = "Select your GarteMex license" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) try { string text = LicenseCore.ReadLicense(dialog.FileName); LicenseCore.Verify(text, publicKey, pc); LicenseCore.SaveLicense(path, text); DialogResult = DialogResult.OK; Close(); } catch(Exception error){ feedback.Text = error.Message; Error(error); } };
            var close = Action("Close", 448, 309, 188); close.DialogResult = DialogResult.Cancel; CancelButton = close;
            // Shows why the stored license failed, when there is a reason, instead of the default
            // hint.
            feedback = Label(string.IsNullOrWhiteSpace(previousError) ? "One PC per license. A Windows reinstall or hardware change may require a replacement license." : previousError, 370, 72);
        }
        /// <summary>
        /// Returns true without any dialog when a license file exists at the per-user path and
        /// verifies for this PC. Otherwise the verification message is passed to the dialog, and
        /// the result is true only if the user imports a valid license.
        /// </summary>
        public static bool EnsureActivated()
        {
            string publicKey = LicenseCore.Resource("GarteMex.LicensePublicKey.xml");
            string code = LicenseCore.PcCode();
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteMex Gaming", "offline-license.json");
            string previous = "";
            if (File.Exists(path)) try { LicenseCore.Verify(LicenseCore.ReadLicense(path), publicKey, code); return true; } catch (Exception error) { previous = error.Message; }
            using (var window = new ActivationWindow(code, publicKey, path, previous)) return window.ShowDialog() == DialogResult.OK;
        }
    }
    /// <summary>
    /// privateKey stays null until the signing identity is unlocked, created or imported, and
    /// signing, public key export and backup export all check it first.
    /// </summary>
    public sealed class GeneratorWindow : LicenseWindow
    {
        readonly TextBox customer, order, pc; readonly Label status;
        string privateKey;
        readonly bool promptForUnlock;
        /// <summary>
        /// Location of the sealed private key; a sibling file named KeyPath plus ".public.xml"
        /// holds the matching public key XML.
        /// </summary>
        static string KeyPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteMex License Manager", "signing-key.mbkey"); } }
        public GeneratorWindow(bool promptForUnlock = true) : base("GarteMex — Private License Manager")
        {
            // The icon is cloned so the form keeps a copy after the resource stream and the loaded
            // icon are disposed; a missing resource leaves the default icon.
            using (var iconStream = typeof(GeneratorWindow).Assembly.GetManifestResourceStream("GarteMex.LicenseManagerIcon.ico")) if (iconStream != null) using (var original = new Icon(iconStream)) Icon = (Icon)original.Clone();
            this.promptForUnlock = promptForUnlock;
            ClientSize = new Size(660, 600);
            var title = Label("Private License Manager", 22, 42); title.Font = new Font("Segoe UI Semibold", 20); title.ForeColor = System.Drawing.Color.White;
            Label("Owner tool · Keep this app and signing backups private.", 69, 25);
            Label("Customer name", 110, 22); customer = Field(136, false);
            Label("Purchase / order reference (optional)", 174, 22); order = Field(200, false);
            Label("PC code copied from the customer’s GarteMex activation screen", 238, 25); pc = Field(266, false); pc.Font = new Font("Consolas", 9f);
            // The PC code is trimmed for both signing and verification, so stray spaces from a
            // pasted code stay out of the license. Verifying right after signing confirms the file
            // will pass the customer-side check before it is saved.
            var create = Action("Create License File", 24, 316, 258); create.Click += (_, __) => { try { if (privateKey == null) throw new InvalidOperationException("Import your signing backup to unlock this generator on this computer."); string license = LicenseCore.Sign(privateKey, pc.Text.Trim(), customer.Text, order.Text); LicenseGrant grant = LicenseCore.Verify(license, PublicKey(), pc.Text.Trim()); using (var save = new SaveFileDialog { Filter = "GarteMex license (*.gartemexlicense)|*.gartemexlicense", FileName = "GarteMex-" + grant.LicenseId.Substring(0, 8) + ".gartemexlicense" }) if (save.ShowDialog(this) == DialogResult.OK) { LicenseCore.SaveLicense(save.FileName, license); status.Text = "License created for this PC. Send the saved file to the customer."; } } catch (Exception error) { Error(error); } };
            var backupOut = Action("Export Signing Backup", 24, 375, 288); backupOut.Click += (_, __) => Backup(false);
            var backupIn = Action("Import Signing Backup", 326, 375, 310); backupIn.Click += (_, __) => Backup(true);
            status = Label("", 433, 70);
            var setup = Action("Create signing identity", 24, 524, 288); setup.Click += (_, __) => Setup();
            var export = Action("Export public key", 326, 524, 310); export.Click += (_, __) => { try { using (var save = new SaveFileDialog { Filter = "Public verification key (*.xml)|*.xml", FileName = "LicensePublicKey.xml" }) if (save.ShowDialog(this) == DialogResult.OK) File.WriteAllText(save.FileName, PublicKey()); } catch(Exception error){Error(error);} };
            // LoadKey runs last because it writes to status, which is created above.
            LoadKey();
        }
        /// <summary>
        /// Loads the full private XML and exports it with false, so the public key always matches
        /// the key held in memory.
        /// </summary>
        string PublicKey() { if (privateKey == null) throw new InvalidOperationException("Unlock or create your signing identity first."); using(var rsa=LicenseCore.Rsa()){rsa.FromXmlString(privateKey);return rsa.ToXmlString(false);} }
        void LoadKey()
        {
            privateKey = null;
            status.Text = "First use: create your signing identity, then export its public key for the GarteMex build.";
            // With no key file, or with prompting turned off, the window stays locked until Setup
            // or a backup import supplies a key.
            if (!File.Exists(KeyPath) || !promptForUnlock) return;
            status.Text = "Unlock your signing identity to create licenses.";
            // The prompt is deferred to Shown so the password dialog has a visible owner; a wrong
            // password throws inside Open and leaves privateKey null.
            Shown += (_, __) => { try { using (var p = new PasswordWindow("Enter backup password")) if (p.ShowDialog(this) == DialogResult.OK) { string key = SigningBackup.Open(File.ReadAllBytes(KeyPath), p.Password); CheckKey(key); privateKey = key; status.Text = "Ready. Lifetime license · one PC. Keep your signing backup safe."; } } catch(Exception e){Error(e);} };
        }
        /// <summary>
        /// Refuses to replace an existing identity. A fresh key pair is exported from the provider,
        /// sealed with the chosen password and written next to its public key, which CheckKey later
        /// compares against.
        /// </summary>
        void Setup() { try { if (File.Exists(KeyPath) || privateKey != null) throw new InvalidOperationException("A signing identity already exists. Back it up instead of replacing it."); using (var p = new PasswordWindow("Choose a backup password")) { if (p.ShowDialog(this) != DialogResult.OK) return; using (var rsa = LicenseCore.Rsa()) { string key = rsa.ToXmlString(true); Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)); File.WriteAllBytes(KeyPath, SigningBackup.Seal(key, p.Password)); privateKey = key; File.WriteAllText(KeyPath + ".public.xml", PublicKey()); } status.Text = "Signing identity created. Export the public key for your customer build and save a signing backup."; } } catch(Exception e){Error(e);} }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a key is rejected when it differs from the
        /// unlocked one or from the saved public key file; each check is skipped when its source is
        /// absent.
        /// </summary>
        void CheckKey(string key) { using (var rsa = LicenseCore.Rsa()) { rsa.FromXmlString(key); if (rsa.PublicOnly) throw new InvalidOperationException("This file has no private signing key."); if (privateKey != null && rsa.ToXmlString(false) != PublicKey() || File.Exists(KeyPath + ".public.xml") && rsa.ToXmlString(false) != File.ReadAllText(KeyPath + ".public.xml")) throw new InvalidOperationException("This backup does not match the unlocked signing identity."); } }
        /// <summary>
        /// Import caps the file at 65536 bytes, the same limit Open enforces, then re-seals the key
        /// under the same password with a fresh salt and nonce and replaces the local key and
        /// public key files. Export needs an unlocked key and writes a new sealed copy to the
        /// chosen path.
        /// </summary>
        void Backup(bool import)
        { try { using (var p = new PasswordWindow(import ? "Enter backup password" : "Choose a backup password")) { if (p.ShowDialog(this) != DialogResult.OK) return; if (import) { using (var dialog = new OpenFileDialog { Filter = "Signing backup (*.mbkey)|*.mbkey" }) if (dialog.ShowDialog(this) == DialogResult.OK) { if (new FileInfo(dialog.FileName).Length > 65536) throw new InvalidDataException("The backup is too large."); string key = SigningBackup.Open(File.ReadAllBytes(dialog.FileName), p.Password); CheckKey(key); byte[] seal = SigningBackup.Seal(key, p.Password); Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)); File.WriteAllBytes(KeyPath, seal); privateKey = key; File.WriteAllText(KeyPath + ".public.xml", PublicKey()); status.Text = "Signing backup imported. Ready to create licenses."; } } else { if (privateKey == null) throw new InvalidOperationException("Unlock this generator before exporting a backup."); using (var save = new SaveFileDialog { Filter = "Signing backup (*.mbkey)|*.mbkey", FileName = "GarteMex-private-signing-backup.mbkey" }) if (save.ShowDialog(this) == DialogResult.OK) { File.WriteAllBytes(save.FileName, SigningBackup.Seal(privateKey, p.Password)); status.Text = "Encrypted backup saved. Store it and its password safely; losing both prevents future licenses for this build."; } } } } catch(Exception e){Error(e);} }
    }
    /// <summary>
    /// A title starting with "Choose" adds a confirmation field. Otherwise confirmation stays null,
    /// and the &amp;&amp; in the Continue check only reads it when creating.
    /// </summary>
    sealed class PasswordWindow : LicenseWindow
    {
        readonly TextBox password, confirmation; readonly bool creating;
        public string Password { get { return password.Text; } }
        public PasswordWindow(string title) : base(title)
        {
            creating = title.StartsWith("Choose"); ClientSize = new Size(660, 260);
            Label(title + " (at least 12 characters)", 20, 30); password = Field(61, false); password.UseSystemPasswordChar = true;
            if (creating) { Label("Confirm password", 100, 22); confirmation = Field(127, false); confirmation.UseSystemPasswordChar = true; }
            Button ok = Action("Continue", 24, 187, 220); ok.Click += (_, __) => { if (Password.Length < 12 || creating && Password != confirmation.Text) MessageBox.Show(this, "Use at least 12 characters; both entries must match."); else DialogResult = DialogResult.OK; }; AcceptButton = ok;
            Button cancel = Action("Cancel", 416, 187, 220); cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
        }
    }
    /// <summary>
    /// Sealed layout: 4 ASCII marker bytes, a 16-byte salt at offset 4, a 16-byte nonce at 20, the
    /// AES ciphertext from 36, then a 32-byte HMAC-SHA256 over everything before it.
    /// </summary>
    public static class SigningBackup
    {
        /// <summary>
        /// Seal and Open must share this PBKDF2 iteration count or existing backups no longer open.
        /// </summary>
        const int Iterations = 200000;
        /// <summary>
        /// The password and salt yield 64 derived bytes: the first 32 become the AES-256 key and
        /// the next 32, held in iv, key the HMAC, while the random nonce serves as the cipher IV.
        /// Example: a 1000-byte UTF-8 key pads to 1008 bytes under the default PKCS7 padding,
        /// giving 1044 bytes of data and 1076 sealed bytes.
        /// </summary>
        public static byte[] Seal(string key, string password) { byte[] salt=new byte[16], nonce=new byte[16]; using (var rnd = System.Security.Cryptography.RandomNumberGenerator.Create()) { rnd.GetBytes(salt); rnd.GetBytes(nonce); } using (var kdf=new System.Security.Cryptography.Rfc2898DeriveBytes(password,salt,Iterations)) using(var aes=System.Security.Cryptography.Aes.Create()){ aes.Key=kdf.GetBytes(32); byte[] iv=kdf.GetBytes(32); aes.IV=nonce; byte[] payload=Encoding.UTF8.GetBytes(key), encrypted; using(var t=aes.CreateEncryptor()) encrypted=t.TransformFinalBlock(payload,0,payload.Length); byte[] data=new byte[36+encrypted.Length]; Encoding.ASCII.GetBytes("MBK1").CopyTo(data,0); salt.CopyTo(data,4); nonce.CopyTo(data,20); encrypted.CopyTo(data,36); using(var mac=new System.Security.Cryptography.HMACSHA256(iv)) { byte[] digest=mac.ComputeHash(data); byte[] sealedData=new byte[data.Length+32]; data.CopyTo(sealedData,0); digest.CopyTo(sealedData,data.Length); return sealedData; } } }
        /// <summary>
        /// 84 bytes is the smallest accepted size: 36 header bytes, one 16-byte cipher block and
        /// the 32-byte tag. All 32 tag bytes are compared before decrypting, and the ciphertext
        /// runs from offset 36 to 32 bytes before the end, so a 1076-byte input decrypts 1008
        /// bytes.
        /// </summary>
        public static string Open(byte[] data, string password) { if (data == null || data.Length < 84 || data.Length > 65536 || Encoding.ASCII.GetString(data, 0, 4) != "MBK1") throw new InvalidDataException("Invalid signing backup."); byte[] salt=new byte[16], nonce=new byte[16]; Buffer.BlockCopy(data,4,salt,0,16); Buffer.BlockCopy(data,20,nonce,0,16); using (var kdf=new System.Security.Cryptography.Rfc2898DeriveBytes(password,salt,Iterations)) using(var aes=System.Security.Cryptography.Aes.Create()){ aes.Key=kdf.GetBytes(32); byte[] iv=kdf.GetBytes(32); aes.IV=nonce; using(var mac=new System.Security.Cryptography.HMACSHA256(iv)){ byte[] actual=mac.ComputeHash(data,0,data.Length-32); int diff=0; for(int i=0;i<32;i++) diff|=actual[i]^data[data.Length-32+i]; if(diff!=0) throw new InvalidDataException("The password is incorrect or the backup has been changed."); } using(var decryptor=aes.CreateDecryptor()) return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data,36,data.Length-68)); } }
    }
    public static class GeneratorProgram
    {
        /// <summary>
        /// STAThread is required for the clipboard and file dialogs these windows use.
        /// </summary>
        [STAThread] public static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new GeneratorWindow()); }
    }
}
