namespace ZalvoTro.Server.Install;

/// <summary>
/// Reads the data folder an installation points at: the first line of
/// `data-folder.txt` in the program folder is an environment-expanded path,
/// relative to the program folder unless absolute; no file or an empty line
/// puts the configuration in the program folder.
/// </summary>
public static class InstallLayout
    {
        public const string DataFolderFile = "data-folder.txt";

        public static string DataFolder(string programFolder)
        {
            var pointer = Path.Combine(programFolder, DataFolderFile);
            var path = !File.Exists(pointer) ? null : Path.Combine(programFolder, Environment.ExpandEnvironmentVariables((File.ReadLines(pointer).FirstOrDefault() ?? "").Trim()));
            return Path.GetFullPath(string.IsNullOrEmpty(path) ? programFolder : path);
        }
    }
