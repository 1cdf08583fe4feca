/*
 * Builds instance folders with InstallerStandIn.Prepare, then opens ToolWindow and reads its
 * private controls by reflection to check what it lists, copies and shows. The constructor and
 * Dispose both delete the vendor folder, so each test sees only the folders it prepared. Parallel
 * runs are disabled because all tests share that folder and the system clipboard. The tests cover
 * listing and refresh, copying the password to the clipboard, clearing the clipboard on close, and
 * rejecting folders whose metadata or files fail a check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RalreRia.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalreRia.Tests
{
    /// <summary>
    /// Each test owns the vendor folder under CommonApplicationData: it starts and ends without it.
    /// </summary>
    public sealed class RootToolTests : IDisposable
    {
        /// <summary>
        /// Compared exactly: every rejected folder must end in this one status text.
        /// </summary>
        private const string Invalid = "Não foi possível validar a credencial. Use a conta Windows que instalou o MySQL.";
        private static readonly string Vendor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvitor");
        /// <summary>
        /// Kept in a field so Dispose closes the window even when an assertion fails midway.
        /// </summary>
        private ToolWindow window;

        public RootToolTests() { RemoveVendor(); }

        public void Dispose()
        {
            if (window != null) { window.Close(); }
            RemoveVendor();
        }

        private static void RemoveVendor() { if (Directory.Exists(Vendor)) { Directory.Delete(Vendor, true); } }

        /// <summary>
        /// Returns 0 on success, which the folder test asserts.
        /// </summary>
        [DllImport("libc")] private static extern int symlink(string target, string linkPath);

        /// <summary>
        /// DoEvents lets the shown window process its queued messages before the test reads any
        /// control.
        /// </summary>
        private void Open() { window = new ToolWindow(); window.Show(); Application.DoEvents(); }
        /// <summary>
        /// If a control is renamed, GetField returns null and GetValue throws, so the test fails
        /// with an exception rather than an assertion.
        /// </summary>
        private T Field<T>(string name) { return (T)typeof(ToolWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window); }
        private string Status { get { return Field<Label>("status").Text; } }
        private List<string> Listed { get { return Field<ComboBox>("instances").Items.Cast<object>().Select(i => i.ToString()).ToList(); } }

        [Fact]
        public void DiscoverListsValidInstancesAndRefreshFollowsTheFolder()
        {
            string first = InstallerStandIn.Prepare("MySQL8", 3306, "Primeira#1");
            InstallerStandIn.Prepare("MySQL8-0a1b2c3d4e5f", 3307, "Segunda#2");
            Open();
            Assert.Equal(new[] { "MySQL8  ·  127.0.0.1:3306", "MySQL8-0a1b2c3d4e5f  ·  127.0.0.1:3307" }, Listed.OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(0, Field<ComboBox>("instances").SelectedIndex);
            Assert.True(Field<Button>("copy").Enabled);
            Assert.Equal("Instância validada. A senha só é copiada ao clicar.", Status);

            // Deleting the first folder and then clicking refresh checks that the list is rebuilt
            // from disk and not kept from the first scan.
            Directory.Delete(first, true);
            Field<Button>("refresh").PerformClick();
            Assert.Equal(new[] { "MySQL8-0a1b2c3d4e5f  ·  127.0.0.1:3307" }, Listed);
        }

        [Fact]
        public void CopyPutsTheSelectedInstancePasswordOnTheClipboard()
        {
            InstallerStandIn.Prepare("MySQL8", 3306, "Primeira#1");
            InstallerStandIn.Prepare("MySQL8-0a1b2c3d4e5f", 3307, "Segunda#2 ção");
            Open();
            var instances = Field<ComboBox>("instances");
            // Chosen by name prefix because the order is not fixed; a password with a space and
            // non-ASCII letters checks the UTF-8 round trip.
            instances.SelectedIndex = Listed.FindIndex(s => s.StartsWith("MySQL8-", StringComparison.Ordinal));
            Field<Button>("copy").PerformClick();
            Assert.Equal("Segunda#2 ção", Clipboard.GetText());
            Assert.StartsWith("Senha copiada.", Status);
        }

        [Fact]
        public void ClosingClearsTheClipboardOnlyWhileItHoldsThePassword()
        {
            InstallerStandIn.Prepare("MySQL8", 3306, "Primeira#1");
            Open();
            Field<Button>("copy").PerformClick();
            Assert.Equal("Primeira#1", Clipboard.GetText());
            window.Close();
            // Closing while the clipboard still holds the copied password must empty it.
            Assert.False(Clipboard.ContainsText());

            Open();
            Field<Button>("copy").PerformClick();
            // The user's own text replaces the password, so closing must leave it alone.
            Clipboard.SetText("texto do utilizador");
            window.Close();
            Assert.Equal("texto do utilizador", Clipboard.GetText());
        }

        [Fact]
        public void NoMatchingFolderIsToldApart()
        {
            Directory.CreateDirectory(Path.Combine(Vendor, "PostgreSQL16"));
            Open();
            Assert.Empty(Listed);
            Assert.False(Field<Button>("copy").Enabled);
            // A folder with a non-matching name gives its own status, not Invalid.
            Assert.Equal("Nenhuma instalação MySQL Zenvitor concluída foi encontrada.", Status);
        }

        [Theory]
        [InlineData("status", "Pending")]
        [InlineData("testMode", true)]
        [InlineData("version", "8.4.10")]
        [InlineData("dataRoot", "/tmp/MySQL8")]
        [InlineData("port", 0)]
        [InlineData("port", 65536)]
        [InlineData("port", null)]
        public void MetadataFailingAnyCheckIsNotListed(string key, object value)
        {
            string metadata = Path.Combine(InstallerStandIn.Prepare("MySQL8", 3306, "Primeira#1"), "instance.json");
            var json = new JavaScriptSerializer();
            var fields = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(metadata));
            // A null value removes the key, so a missing port is tested as well as ports 0 and
            // 65536, one past each end of 1 to 65535.
            if (value == null) { fields.Remove(key); } else { fields[key] = value; }
            File.WriteAllText(metadata, json.Serialize(fields));
            AssertRejected();
        }

        [Theory]
        [InlineData("name")]
        [InlineData("private")]
        [InlineData("my.ini")]
        [InlineData("edited")]
        [InlineData("password")]
        public void FolderFailingAnyCheckIsNotListed(string fault)
        {
            // The "name" fault drops one hex digit from the suffix; the "password" fault stores an
            // empty password.
            string root = InstallerStandIn.Prepare(fault == "name" ? "MySQL8-0a1b2c3d4e5" : "MySQL8", 3306, fault == "password" ? "" : "Primeira#1");
            if (fault == "private" || fault == "my.ini")
            {
                // The same content, reached through a symlink from a folder beside the instance.
                string link = Path.Combine(root, fault), target = Path.Combine(Vendor, "moved-" + fault);
                // The content is moved beside the instance and linked back, so only the path
                // differs from a valid folder.
                if (Directory.Exists(link)) { Directory.Move(link, target); } else { File.Move(link, target); }
                Assert.Equal(0, symlink(target, link));
            }
            // The appended line changes the file's SHA-256, so it no longer matches configSha256.
            if (fault == "edited") { File.AppendAllText(Path.Combine(root, "my.ini"), "max_connections=10\n"); }
            AssertRejected();
        }

        private void AssertRejected()
        {
            Open();
            Assert.Empty(Listed);
            Assert.False(Field<Button>("copy").Enabled);
            Assert.Equal(Invalid, Status);
        }
    }
}
