/*
 * Lists the local database server instances an installer prepared under the CommonApplicationData
 * vendor folder and checks each one. For each instance it checks metadata, a configuration hash
 * and a DPAPI-protected administrator password before showing it in a drop-down. On request it
 * decrypts the password for the current Windows user and places it on the clipboard. It keeps only
 * a SHA-256 digest of that text so a 30-second timer, or closing the window, clears the clipboard
 * only while it still holds the same password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalreRia
{
    /// <summary>
    /// ToString supplies the drop-down text: the folder name plus the loopback port taken from
    /// metadata.
    /// </summary>
    internal sealed class Instance { internal string Root; internal int Port; public override string ToString() { return Path.GetFileName(Root) + "  ·  127.0.0.1:" + Port; } }
    internal static class Program { [STAThread] private static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new ToolWindow()); } }
    internal sealed class ToolWindow : Form
    {
        private readonly ComboBox instances = new ComboBox(); private readonly Button copy = new Button(); private readonly Button refresh = new Button();
        /// <summary>
        /// clipboardDigest is non-null only between a successful copy and the next clear, and it
        /// marks that a clear is pending.
        /// </summary>
        private readonly Label status = new Label(); private readonly Timer clearTimer = new Timer(); private byte[] clipboardDigest;
        internal ToolWindow()
        {
            Text = "Zenvitor — Credencial MySQL local"; ClientSize = new System.Drawing.Size(540, 250); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            Label title = new Label { Text = "Credencial root do MySQL Zenvitor", Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Bold), Location = new System.Drawing.Point(20,16), AutoSize = true };
            Label help = new Label { Text = "Seleccione uma instância local preparada pelo instalador Zenvitor.", Location = new System.Drawing.Point(22,54), Size = new System.Drawing.Size(495,24) };
            instances.DropDownStyle = ComboBoxStyle.DropDownList; instances.Location = new System.Drawing.Point(22,82); instances.Size = new System.Drawing.Size(495,26);
            copy.Text = "Copiar senha root"; copy.Location = new System.Drawing.Point(22,120); copy.Size = new System.Drawing.Size(155,32);
            refresh.Text = "Actualizar lista"; refresh.Location = new System.Drawing.Point(188,120); refresh.Size = new System.Drawing.Size(130,32);
            status.Location = new System.Drawing.Point(22,164); status.Size = new System.Drawing.Size(495,42);
            Label warn = new Label { Text = "A área de transferência pode ser lida por outras aplicações.", Location = new System.Drawing.Point(22,213), Size = new System.Drawing.Size(495,23), ForeColor = System.Drawing.Color.DarkRed };
            Controls.AddRange(new Control[]{title,help,instances,copy,refresh,status,warn});
            copy.Click += delegate { CopyPassword(); }; refresh.Click += delegate { Discover(); };
            // The copy button is enabled only while an item is selected, and Discover disables it
            // again on every refresh.
            instances.SelectedIndexChanged += delegate { copy.Enabled = instances.SelectedItem != null; };
            clearTimer.Interval = 30000; clearTimer.Tick += delegate { ClearOurClipboard(); };
            // Closing clears a pending password before the timer is disposed, so the clipboard is
            // not left holding it after the window is gone.
            FormClosed += delegate { ClearOurClipboard(); clearTimer.Dispose(); };
            Load += delegate { Discover(); };
        }
        /// <summary>
        /// Both discovery and decryption refuse to run unless the process token has the
        /// Administrators role.
        /// </summary>
        private static bool Elevated() { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        private static void NoReparse(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Caminho não suportado."); } }
        /// <summary>
        /// Throws IOException on any failed check, so callers treat every exception as an instance
        /// that did not pass.
        /// </summary>
        private static Instance Validate(string root)
        {
            string candidatesRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvitor")); root = Path.GetFullPath(root);
            // The folder must sit directly under the vendor folder and be named MySQL8 or MySQL8-
            // plus 12 hex digits, for example MySQL8-0a1b2c3d4e5f; a nested or differently named
            // path is rejected.
            if (!string.Equals(Path.GetDirectoryName(root), candidatesRoot, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(root), "^MySQL8(?:-[a-f0-9]{12})?$", RegexOptions.IgnoreCase)) { throw new IOException("Instância fora do âmbito Zenvitor."); }
            string metadata = Path.Combine(root, "instance.json"), config = Path.Combine(root, "my.ini"), privateDir = Path.Combine(root, "private"), secret = Path.Combine(privateDir, "administrator-root.dpapi");
            // Every path used later, including the parent folder, must not be a reparse point, so
            // a link cannot send reads outside the expected tree; a missing file throws here too.
            foreach (string item in new[]{candidatesRoot,root,privateDir,metadata,config,secret}) { NoReparse(item); }
            var metaJson = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(metadata));
            // Metadata must report a Complete status, no test mode, the exact expected version,
            // and a dataRoot that resolves to this same folder; a missing key throws
            // KeyNotFoundException.
            if (!string.Equals(Convert.ToString(metaJson["status"]), "Complete", StringComparison.Ordinal) || Convert.ToBoolean(metaJson["testMode"]) || Convert.ToString(metaJson["version"]) != "8.4.11" || !string.Equals(Path.GetFullPath(Convert.ToString(metaJson["dataRoot"])), root, StringComparison.OrdinalIgnoreCase)) { throw new IOException("Instância não validada."); }
            // The hash becomes uppercase hex with no separators and is compared case-insensitively
            // with configSha256, so any edit to my.ini after installation fails validation.
            string actual; using (SHA256 sha = SHA256.Create()) { actual = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(config))).Replace("-", ""); }
            if (!string.Equals(actual, Convert.ToString(metaJson["configSha256"]), StringComparison.OrdinalIgnoreCase)) { throw new IOException("Configuração alterada."); }
            int port = Convert.ToInt32(metaJson["port"]); if (port < 1 || port > 65535) { throw new IOException("Porta inválida."); }
            return new Instance { Root = root, Port = port };
        }
        /// <summary>
        /// Validation runs again right before decryption, so changes made after discovery are still
        /// caught when copying.
        /// </summary>
        private static byte[] ReadSecret(Instance instance)
        {
            if (!Elevated()) { throw new UnauthorizedAccessException(); }
            Validate(instance.Root);
            // CurrentUser scope plus the fixed entropy string means only the Windows account that
            // protected the file can decrypt it; any other account gets a CryptographicException.
            return ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(instance.Root, "private", "administrator-root.dpapi")), Encoding.UTF8.GetBytes("ZenvitorERP.MySqlServer.Root.v1"), DataProtectionScope.CurrentUser);
        }
        private void Discover()
        {
            instances.Items.Clear(); copy.Enabled = false;
            if (!Elevated()) { status.Text = "Abra esta ferramenta como administrador do Windows."; return; }
            string candidatesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvitor"); int invalid = 0;
            try
            {
                if (Directory.Exists(candidatesRoot))
                {
                    // The wildcard is broader than the name pattern; Validate rejects any match
                    // that does not fit the exact pattern.
                    foreach (string directory in Directory.GetDirectories(candidatesRoot, "MySQL8*"))
                    {
                        // Decryption is tried here only to prove it works; the bytes are wiped at
                        // once, and an empty result counts as a failure.
                        try { var item = Validate(directory); byte[] secret = ReadSecret(item); try { if (secret.Length == 0) { throw new CryptographicException(); } } finally { Array.Clear(secret, 0, secret.Length); } instances.Items.Add(item); }
                        catch (Exception ex) { if (ex is OutOfMemoryException) { throw; } invalid++; }
                    }
                }
                if (instances.Items.Count > 0) { instances.SelectedIndex = 0; }
                // With no valid items, the message tells apart folders that failed validation or
                // decryption from no matching folders at all.
                status.Text = instances.Items.Count > 0 ? "Instância validada. A senha só é copiada ao clicar." : invalid > 0 ? "Não foi possível validar a credencial. Use a conta Windows que instalou o MySQL." : "Nenhuma instalação MySQL Zenvitor concluída foi encontrada.";
            }
            catch (Exception ex) { if (ex is OutOfMemoryException) { throw; } status.Text = "Não foi possível consultar as instalações locais."; }
        }
        private void CopyPassword()
        {
            var selected = instances.SelectedItem as Instance; if (selected == null) { return; } byte[] bytes = null;
            try
            {
                // The decrypted bytes are read as UTF-8 text, and the finally block wipes them
                // whether or not the copy succeeds.
                bytes = ReadSecret(selected); if (bytes.Length == 0) { throw new CryptographicException(); }
                var data = new DataObject(); data.SetData(DataFormats.UnicodeText, Encoding.UTF8.GetString(bytes));
                // A zero value in these clipboard formats asks Windows to keep the entry out of
                // clipboard history and cloud clipboard sync.
                data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[]{0,0,0,0})); data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[]{0,0,0,0}));
                // Passing true keeps the data on the clipboard after the process exits, and the
                // digest is what ClearOurClipboard later matches against.
                Clipboard.SetDataObject(data, true); using (SHA256 sha = SHA256.Create()) { clipboardDigest = sha.ComputeHash(bytes); }
                // Stop then Start restarts the full 30 seconds on each new copy.
                clearTimer.Stop(); clearTimer.Start(); status.Text = "Senha copiada. Será retirada desta área de transferência após 30 segundos, se permanecer igual.";
            }
            catch (Exception ex) { if (ex is OutOfMemoryException) { throw; } status.Text = "Não foi possível copiar. Confirme a conta Windows original e os privilégios de administrador."; }
            finally { if (bytes != null) { Array.Clear(bytes, 0, bytes.Length); } }
        }
        private void ClearOurClipboard()
        {
            clearTimer.Stop(); if (clipboardDigest == null) { return; }
            // The current text is re-encoded as UTF-8 and hashed. The clipboard is cleared only on
            // an exact digest match, so text the user copied afterwards stays.
            try { if (Clipboard.ContainsText()) { byte[] current = Encoding.UTF8.GetBytes(Clipboard.GetText()); try { byte[] currentDigest; using(SHA256 sha=SHA256.Create()){currentDigest=sha.ComputeHash(current);} bool same=currentDigest.Length==clipboardDigest.Length; for(int i=0;same&&i<currentDigest.Length;i++){same=currentDigest[i]==clipboardDigest[i];} if(same){Clipboard.Clear();} } finally{Array.Clear(current,0,current.Length);} } }
            catch (Exception ex) { if (ex is OutOfMemoryException) { throw; } }
            finally { Array.Clear(clipboardDigest,0,clipboardDigest.Length); clipboardDigest=null; }
        }
    }
}
