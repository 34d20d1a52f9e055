// Stand-in for the CredentialManagement package, which wraps the Windows Credential Manager and is
// not served here. It keeps generic credentials by target in a JSON file in the user's profile
// folder, so that one run's Save() is found by a later run's Load(). The file is not encrypted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CredentialManagement
{
    public enum PersistanceType { Session = 1, LocalComputer = 2, Enterprise = 3 }

    public enum CredentialType { Generic = 1 }

    public class Credential : IDisposable
    {
        public Credential() { }

        public Credential(string username, string password, string target)
        {
            Username = username;
            Password = password;
            Target = target;
        }

        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This stub only stores PersistanceType and reads it back: every saved entry goes to the
        /// same file, whatever its value. The Windows Credential Manager, by contrast, keeps a
        /// Session credential only for the logon session.
        /// </summary>
        public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;
        public CredentialType Type { get; set; } = CredentialType.Generic;

        private static string StorePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".credentialmanagement.json"); }
        }

        private static Dictionary<string, Credential> ReadStore()
        {
            if (!File.Exists(StorePath))
                return new Dictionary<string, Credential>();
            return JsonSerializer.Deserialize<Dictionary<string, Credential>>(File.ReadAllText(StorePath));
        }

        public bool Exists()
        {
            return Target != null && ReadStore().ContainsKey(Target);
        }

        public bool Save()
        {
            if (Target == null)
                return false;
            var store = ReadStore();
            store[Target] = this;
            File.WriteAllText(StorePath, JsonSerializer.Serialize(store));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(StorePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return true;
        }

        public bool Load()
        {
            Credential stored;
            if (Target == null || !ReadStore().TryGetValue(Target, out stored))
                return false;
            Username = stored.Username;
            Password = stored.Password;
            Description = stored.Description;
            PersistanceType = stored.PersistanceType;
            Type = stored.Type;
            return true;
        }

        public void Dispose() { }
    }
}
