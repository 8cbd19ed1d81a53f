namespace ZalvoTro.Server.Install;

// The install tree is cleaned up by the manifest in `program-files.txt`, the list the server's
// build writes. Logs, the config folder and what the customer configured themselves are kept,
// `appsettings.json` included, so their own network settings, password and CA choices survive.

public static class InstallCleanup
    {
        /// The manifest name of the program files, and the name of the previous release's manifest.
        public const string ProgramFilesList = "program-files.txt";
        public const string PreviousProgramFilesList = "program-files.previous.txt";

        // The configuration files, so they would survive even missing from the manifest list.
        public static readonly string[] Kept = ["config", "logs", "certs", "appsettings.json", "appsettings.Development.json",];

        /// <summary>
        /// An unsafe path (Normalize gives null) counts as kept, so it is never deleted.
        /// </summary>
        public static bool IsKept(string relativePath)
        {
            var path = Normalize(relativePath);
            if (path is null)
            {
                return true;
            }

            // Only the top-level segment is compared, so "config/a.json" and "logs/x.log" are
            // kept.
            var top = path.Split('/')[0];
            if (Kept.Contains(top, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }

            // Uninstaller files, data-folder.txt and both manifests are kept only at the root.
            // "sub/unins000.exe" is not kept.
            return !path.Contains('/') && (top.StartsWith("unins", StringComparison.OrdinalIgnoreCase) || top.Equals("data-folder.txt", StringComparison.OrdinalIgnoreCase) || top.Equals(ProgramFilesList, StringComparison.OrdinalIgnoreCase) || top.Equals(PreviousProgramFilesList, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The lines of a list file: trimmed, empty lines and '#' comments dropped.</summary>
        public static IReadOnlyList<string> ParseList(string text) => text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#')).Select(Normalize).OfType<string>().ToList();

        /// <summary>
        /// The install-folder files that no longer belong, sorted. The deleted set is
        /// <paramref name="previousFiles"/> minus <paramref name="newFiles"/> and the kept
        /// list above. A null <paramref name="previousFiles"/> means the previous manifest
        /// is unknown: with <paramref name="update"/> the existing files take its place,
        /// otherwise nothing is deleted.
        /// </summary>
        public static IReadOnlyList<string> FilesToDelete(
                IEnumerable<string> newFiles, IEnumerable<string>? previousFiles, IEnumerable<string> existingFiles, bool update)
        {
            var keep = new HashSet<string>(newFiles.Select(Normalize).OfType<string>(), StringComparer.OrdinalIgnoreCase);
            // With no previous manifest and no update, the candidate list is empty, so nothing is
            // deleted.
            var removable = previousFiles ?? (update ? existingFiles : []);
            // Example: previous {a.dll, b.dll, logs/x.log} and new {a.dll} leave {b.dll}. Matching
            // ignores case.
            return removable.Select(Normalize).OfType<string>().Where(path => !keep.Contains(path) && !IsKept(path)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Deletes what the manifests call obsolete from <paramref name="folder"/>,
        /// removes folders left empty, and deletes the previous manifest. Returns the
        /// removed relative paths.
        /// </summary>
        public static IReadOnlyList<string> Apply(string folder, bool update)
        {
            // A full path keeps the root-length check in RemoveEmptyParents and GetRelativePath
            // consistent.
            folder = Path.GetFullPath(folder);
            var manifest = Path.Combine(folder, ProgramFilesList);
            if (!File.Exists(manifest))
            {
                // Throws before anything is deleted.
                throw new InvalidOperationException("program-files.txt is missing in " + folder + ".");
            }

            var previousManifest = Path.Combine(folder, PreviousProgramFilesList);
            var previous = File.Exists(previousManifest) ? ParseList(File.ReadAllText(previousManifest)) : null;
            // Lazy: the tree is only walked when an update runs without a previous manifest.
            var existing = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(path => Path.GetRelativePath(folder, path));
            var removed = new List<string>();
            foreach (var path in FilesToDelete(ParseList(File.ReadAllText(manifest)), previous, existing, update))
            {
                var file = Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));
                // Files already gone are skipped and not reported as removed.
                if (File.Exists(file))
                {
                    // Clears read-only, since File.Delete refuses read-only files on Windows.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                    removed.Add(path);
                    RemoveEmptyParents(folder, Path.GetDirectoryName(file));
                }
            }

            // File.Delete does not throw when the file is absent. Removing it means a later
            // non-update run deletes nothing.
            File.Delete(previousManifest);
            return removed;
        }

        private static void RemoveEmptyParents(string root, string? directory)
        {
            // Climbs while the directory is empty and below the root. The root itself is never
            // deleted.
            while (directory is not null && directory.Length > root.Length && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
                directory = Path.GetDirectoryName(directory);
            }
        }

        /// <summary>The relative path without rooted or empty parts; null for an unsafe path.</summary>
        private static string? Normalize(string path)
        {
            // "a\\.//b" becomes "a/b": backslashes are unified, and empty and "." parts are
            // dropped.
            var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Where(part => part != ".").ToArray();
            // Rooted paths and any ".." part yield null, so callers drop them rather than touch
            // files outside the folder.
            return parts.Length == 0 || Path.IsPathRooted(path) || parts.Contains("..") ? null : string.Join('/', parts);
        }
    }
