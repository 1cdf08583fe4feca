/*
 * Stand-in for the installer that prepares a local MySQL instance. The real installer is outside
 * code that can't be had here; this one installs no server. It only writes one instance folder as
 * RootTool's Validate and ReadSecret read it: my.ini, instance.json with the SHA-256 of that my.ini,
 * and the root password protected with DPAPI for the current user.
 * Usage: InstallerStandIn.exe <folder name, e.g. MySQL8 or MySQL8-0a1b2c3d4e5f> <port> <root password>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RalreRia.Stubs
{
    public static class InstallerStandIn
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3) { Console.Error.WriteLine("Usage: InstallerStandIn.exe <folder name> <port> <root password>"); return 2; }
            Console.WriteLine(Prepare(args[0], int.Parse(args[1]), args[2]));
            return 0;
        }
        /// <summary>
        /// Writes the instance folder under the CommonApplicationData vendor folder and returns its path.
        /// </summary>
        public static string Prepare(string name, int port, string password)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvitor", name);
            Directory.CreateDirectory(Path.Combine(root, "private"));
            byte[] config = Encoding.UTF8.GetBytes("[mysqld]\nport=" + port + "\nbind-address=127.0.0.1\ndatadir=" + Path.Combine(root, "data") + "\n");
            File.WriteAllBytes(Path.Combine(root, "my.ini"), config);
            string hash; using (SHA256 sha = SHA256.Create()) { hash = BitConverter.ToString(sha.ComputeHash(config)).Replace("-", ""); }
            var metadata = new Dictionary<string, object> { { "status", "Complete" }, { "testMode", false }, { "version", "8.4.11" }, { "dataRoot", root }, { "configSha256", hash }, { "port", port } };
            File.WriteAllText(Path.Combine(root, "instance.json"), new JavaScriptSerializer().Serialize(metadata));
            File.WriteAllBytes(Path.Combine(root, "private", "administrator-root.dpapi"), ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes("ZenvitorERP.MySqlServer.Root.v1"), DataProtectionScope.CurrentUser));
            return root;
        }
    }
}
