using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace OpenSketch.Sw
{
    // Where the key and the server address live. The key is sealed with DPAPI under the signed-in user,
    // so no other account on this machine, and nothing that copies the Registry key alone, can use it.
    public static class Settings
    {
        const string KeyPath = @"Software\OpenSketch\SolidWorks";
        public const string DefaultServer = "http://127.0.0.1:8000";
        // Extra entropy so the blob is tied to OpenSketch rather than to any process of this user.
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OpenSketch SOLIDWORKS key v1");

        static RegistryKey Open(bool write) =>
            write ? Registry.CurrentUser.CreateSubKey(KeyPath) : Registry.CurrentUser.OpenSubKey(KeyPath);

        public static string Server
        {
            // With no key or value yet, the local default address is used.
            get { using (var k = Open(false)) return k?.GetValue("Server") as string ?? DefaultServer; }
            set { using (var k = Open(true)) k.SetValue("Server", (value ?? "").Trim()); }
        }
        public static string Key
        {
            get
            {
                try
                {
                    using var k = Open(false);
                    // A missing or non-binary value reads as no key.
                    if (k?.GetValue("Key") is not byte[] sealed_) return "";
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(sealed_, Entropy, DataProtectionScope.CurrentUser));
                }
                catch (Exception) { return ""; }   // corrupt or moved between profiles
            }
            set
            {
                using var k = Open(true);
                // A blank value removes the stored key instead of sealing an empty string.
                if (string.IsNullOrWhiteSpace(value)) { k.DeleteValue("Key", false); return; }
                var sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(value.Trim()), Entropy, DataProtectionScope.CurrentUser);
                k.SetValue("Key", sealed_, RegistryValueKind.Binary);
            }
        }
        public static bool AutoConnect
        {
            // Auto-connect is on until a value of 0 is stored.
            get { using (var k = Open(false)) return ((k?.GetValue("AutoConnect") as int?) ?? 1) != 0; }
            set { using (var k = Open(true)) k.SetValue("AutoConnect", value ? 1 : 0, RegistryValueKind.DWord); }
        }
    }
}
