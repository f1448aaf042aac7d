using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Cyviro.World;

namespace Cyviro
{
    /// <summary>
    /// Where a generated place is kept. The shipped copies are gzipped in
    /// Application.streamingAssetsPath; copies in use live in Application.persistentDataPath.
    /// A place's file name carries a hash of what it was made from, and <see cref="Stamp"/>
    /// names the code that made it.
    /// </summary>
    public static class PlaceStore
    {
        /// <summary>The pipeline version, part of every stamp.</summary>
        public const int Format = 1;

        /// <summary>The code the geometry is generated from; any change to it changes the stamp.</summary>
        public static readonly string[] Sources =
        {
            "Cyviro/World", "ThirdParty/Clipper2",
            "Cyviro/Core/RoadGraph.cs", "Cyviro/Runtime/ArenaWorld/ArenaWorld.Model.cs",
            "Cyviro/Runtime/Arena/PrototypeArena.Loading.cs", "Cyviro/Runtime/PlaceStore.cs",
        };

        /// <summary>The folder name used under both the streaming and the persistent data path.</summary>
        public const string ShippedFolder = "Places";

        /// <summary>The file inside <see cref="ShippedFolder"/> that holds the shipped stamp.</summary>
        public const string StampFile = "stamp.txt";

        /// <summary>
        /// The stamp of the running code: computed from the sources in the editor, else the shipped
        /// stamp, else the assembly's module id.
        /// </summary>
        public static string Stamp
        {
            // The stamp is worked out once and cached for the rest of the process. In a build it
            // falls back to the module id only when no stamp file was shipped.
            get { return stamp ?? (stamp = Application.isEditor ? Compute(Application.dataPath) : (ShippedStamp() ?? AssemblyId())); }
        }

        static string stamp;

        /// <summary>Where the player's copies are kept.</summary>
        public static string KeptFolder { get { return Path.Combine(Application.persistentDataPath, ShippedFolder); } }

        /// <summary>Where the copies the build shipped live.</summary>
        public static string ShippedPath { get { return Path.Combine(Application.streamingAssetsPath, ShippedFolder); } }

        /// <summary>A hash of the pipeline version and every source file, in ordinal order of their relative paths.</summary>
        public static string Compute(string assets)
        {
            var files = Sources
                .SelectMany(source =>
                {
                    string path = Path.Combine(assets, source);
                    // A source folder adds all its .cs files, including those in subfolders. A
                    // source that does not exist adds nothing and does not throw.
                    return Directory.Exists(path) ? Directory.GetFiles(path, "*.cs", SearchOption.AllDirectories)
                        : File.Exists(path) ? new[] { path } : new string[0];
                })
                .Select(path => new { relative = Path.GetRelativePath(assets, path).Replace('\\', '/'), path })
                .OrderBy(file => file.relative, StringComparer.Ordinal);

            using (SHA256 hash = SHA256.Create())
            {
                var read = new StringBuilder(string.Format("format {0}\n", Format));
                foreach (var file in files)
                {
                    read.Append(file.relative).Append('\n')
                        .Append(File.ReadAllText(file.path).Replace("\r\n", "\n")).Append('\n');
                }
                return Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(read.ToString())));
            }
        }

        /// <summary>The file name of a place: its name and a hash of the stamp, the scope, the source text and the street settings.</summary>
        public static string FileName(string name, string stamp, string text, bool ground, bool buildings)
        {
            using (SHA256 hash = SHA256.Create())
            {
                string scope = buildings ? "everything" : ground ? "ground" : "roads";
                // With both plain settings on, nothing is added and the name depends only on
                // stamp, scope and text. Any other combination gets its own file name.
                string plain = RoadMesh.PlainStreets && PlainMap.On ? "" : string.Format("|plain {0} {1}", RoadMesh.PlainStreets, PlainMap.On);
                return name + "-" + Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(stamp + "|" + scope + "|" + text + plain))) + ".place";
            }
        }

        /// <summary>
        /// Unpacks the shipped copy of <paramref name="kept"/>, if there is one. False when there
        /// is none or it could not be unpacked, in which case the place is made instead.
        /// </summary>
        public static bool Unpack(string shipped, string kept)
        {
            string place = Path.Combine(shipped, Path.GetFileName(kept) + ".gz");
            if (!File.Exists(place)) return false;

            // The data is unpacked to a .part file and then moved into place, so an interrupted
            // unpack never leaves a partial file under the kept name.
            string part = kept + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(kept));
                using (GZipStream gzip = new GZipStream(File.OpenRead(place), CompressionMode.Decompress))
                using (FileStream write = File.Create(part))
                    gzip.CopyTo(write, BufferSize);
                // File.Move will not replace an existing file here, so the old copy is deleted
                // first.
                if (File.Exists(kept)) File.Delete(kept);
                File.Move(part, kept);
                return true;
            }
            catch (Exception failure)
            {
                Debug.LogWarning("[Cyviro] The shipped place " + place + " could not be unpacked (" + failure.Message + "); making it instead.");
                // Only IOException is swallowed while removing the leftover part file. Any other
                // exception thrown here escapes the method.
                try { File.Delete(part); } catch (IOException) { }
                return false;
            }
        }

        /// <summary>Gzips a kept place into the shipped folder.</summary>
        public static void Pack(string kept, string shipped)
        {
            string place = Path.Combine(shipped, Path.GetFileName(kept) + ".gz");
            Directory.CreateDirectory(shipped);
            using (FileStream read = File.OpenRead(kept))
            using (GZipStream gzip = new GZipStream(File.Create(place + ".part"), CompressionLevel.Optimal))
                read.CopyTo(gzip, BufferSize);
            if (File.Exists(place)) File.Delete(place);
            File.Move(place + ".part", place);
        }

        /// <summary>
        /// Deletes the least recently used places once the folder holds more than
        /// <see cref="MostKept"/> bytes, never <paramref name="keep"/>.
        /// </summary>
        public static void Trim(string folder, string keep)
        {
            try
            {
                // Files are sorted newest access first, and a running total of their sizes is
                // kept. Once the total passes MostKept, that file and every older one are deleted.
                // Deleted files stay in the total.
                var seen = new DirectoryInfo(folder).GetFiles("*.place").OrderByDescending(f => f.LastAccessTimeUtc).ToList();
                long kept = 0;
                foreach (FileInfo file in seen)
                {
                    kept += file.Length;
                    // The kept file is never deleted, but its size still counts toward the total.
                    if (kept > MostKept && file.FullName != Path.GetFullPath(keep)) file.Delete();
                }
            }
            catch (IOException) { }
        }

        /// <summary>The stamp the build shipped with, or null.</summary>
        static string ShippedStamp()
        {
            string path = Path.Combine(ShippedPath, StampFile);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        /// <summary>The id of the module the world code was built into.</summary>
        static string AssemblyId()
        {
            return typeof(RoadMesh).Assembly.ManifestModule.ModuleVersionId.ToString("N");
        }

        static string Hex(byte[] hash)
        {
            // Only the first 8 bytes of the hash are used, which gives 16 lowercase hex
            // characters.
            return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>The most bytes of places kept before the oldest are deleted.</summary>
        const long MostKept = 1536L * 1024 * 1024;

        /// <summary>The copy buffer size.</summary>
        const int BufferSize = 1024 * 1024;
    }
}
