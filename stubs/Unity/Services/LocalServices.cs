// Stand-in for the servers behind Unity's online services: accounts, sessions, the matchmaker and the Cloud Code
// module keep their state in one folder on this machine, shared by every copy of the game run here, so two copies
// meet as two players. The folder is STANDIN_SERVICES_DIR, or "standin-services" in the system's temporary folder.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
namespace Unity.Services.Core
{
    internal static class LocalServices
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true };

        static string Root => Environment.GetEnvironmentVariable("STANDIN_SERVICES_DIR") is string set && set.Length > 0
            ? set : Path.Combine(Path.GetTempPath(), "standin-services");

        /// <summary>A part of the folder, made when missing.</summary>
        internal static string Folder(string part)
        {
            string folder = Path.Combine(Root, part);
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static T Read<T>(string path) where T : class
        {
            try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null; }
            catch (JsonException) { return null; }
            catch (IOException) { return null; }
        }

        /// <summary>Written beside and moved over, so a reader never sees half a file.</summary>
        internal static void Write(string path, object value)
        {
            string beside = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(beside, JsonSerializer.Serialize(value, value.GetType(), Json));
            File.Move(beside, path, true);
        }

        /// <summary>Holds a lock file open alone, so one process at a time changes what it guards.</summary>
        internal static IDisposable Lock(string name)
        {
            string path = Path.Combine(Folder("locks"), name + ".lock");
            for (int attempt = 0; ; attempt++)
            {
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 500) { Thread.Sleep(10); }
            }
        }

        const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>A random id of the given length, from letters and digits that read unmistakably.</summary>
        internal static string NewId(int length)
        {
            var chars = new char[length];
            for (int i = 0; i < length; i++) chars[i] = Letters[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Letters.Length)];
            return new string(chars);
        }

        /// <summary>A name safe to use as a file name.</summary>
        internal static string FileName(string name)
        {
            var chars = (name ?? "").ToCharArray();
            for (int i = 0; i < chars.Length; i++) if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-' && chars[i] != '_') chars[i] = '_';
            return chars.Length == 0 ? "_" : new string(chars);
        }
    }
}
