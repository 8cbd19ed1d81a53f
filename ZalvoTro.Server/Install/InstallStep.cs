/*
 * Runs the installer's work against a program folder. It parses the answers file, makes sure the
 * data folder exists and removes obsolete program files. Unless the answers ask only for an
 * update, it then writes settings and can import a CA. Problems are collected as text and written
 * one per line to the answers path plus .result, which is empty when all went well. FolderKey
 * gives the per-installation key that the mutex and stop-event names build on.
 */
using System.Text.Json;

namespace ZalvoTro.Server.Install;

/// <summary>
/// The setup's work, run from the installed server: `--install-step` prepares the
/// data folder (`InstallLayout`), removes the files the manifest no longer lists
/// (`InstallCleanup`) and writes the configuration. The outcome goes to the
/// answers file's `.result` file ("" on success).
/// </summary>
public static class InstallStep
    {
        public const string Argument = "--install-step";

        /// <summary>A machine-wide mutex name for the installation in the folder.</summary>
        public static string RunningMutexName(string folder) => "Global\\ZalvoTro-Server-" + FolderKey(folder);

        public static string FolderKey(string folder)
        {
            var canonical = Path.GetFullPath(folder).TrimEnd('\\', '/');
            // Only ASCII A to Z is lower-cased and backslashes become slashes, with trailing
            // separators already trimmed: D:\Apps\ZT\ becomes d:/apps/zt.
            return new string(canonical.Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c == '\\' ? '/' : c).ToArray());
        }

        public static int Run(string folder, string answersPath)
        {
            var problems = new List<string>();
            var exit = 0;
            try
            {
                var answers = InstallAnswers.Parse(File.ReadAllText(answersPath));
                var dataFolder = InstallLayout.DataFolder(folder);
                Directory.CreateDirectory(dataFolder);
                // Cleanup receives Existing as its update flag; Parse sets Existing whenever
                // update=1.
                InstallCleanup.Apply(folder, answers.Existing);
                if (!answers.Update)
                {
                    Configure(dataFolder, answers, problems);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
            {
                // Only I/O, access, invalid-operation and JSON errors are caught and reported with
                // exit code 1; any other exception escapes before the result file is written.
                problems.Add(ex.Message);
                exit = 1;
            }

            // Problems added by Configure reach this file while the exit code stays 0.
            File.WriteAllText(answersPath + ".result", string.Join(Environment.NewLine, problems));
            return exit;
        }

        private static void Configure(string dataFolder, InstallAnswers answers, List<string> problems)
        {
            var settingsPath = Path.Combine(dataFolder, "appsettings.json");
            var values = new List<KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>>();
            // A validation failure only skips the network values; the password and license URL
            // below are still collected and written.
            var failure = answers.Settings.Validate();
            if (failure is not null)
            {
                // The file's own defaults stay: a bad field cannot take the install down.
                problems.Add("The network settings were not written: " + failure + " Change them on Config's Server page.");
            }
            else
            {
                values.AddRange(answers.Settings.ToAppSettings("https://updates.example/latest.json"));
            }

            if (answers.ServerPassword.Length > 0)
            {
                if (ServerSettings.IsUsablePassword(answers.ServerPassword))
                {
                    values.Add(new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>("ZalvoTro:ServerPassword", answers.ServerPassword));
                }
                else
                {
                    problems.Add("The Config password was not set: use letters without accents, digits and symbols. The password is still \"config\"; change it on Config's Server page.");
                }
            }

            if (answers.LicenseUrl.Length > 0)
            {
                values.Add(new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>("ZalvoTro:LicenseUrl", answers.LicenseUrl));
            }

            // The CA step below reads this file back, so it must come after this write.
            AppSettingsFile.Update(settingsPath, values);
            if (answers.CaPath.Length > 0)
            {
                // A relative CertificatePath from the written settings is resolved against the
                // data folder, not the program folder.
                var options = ZalvoTroServerOptions.From(new ConfigurationBuilder().AddJsonFile(settingsPath, true).Build());
                var certificatePath = Path.GetFullPath(Path.Combine(dataFolder, options.CertificatePath));
                var importFailure = ServerCertificate.ImportCa(answers.CaPath, answers.CaPassword, certificatePath, options.CertificatePassword);
                if (importFailure is not null)
                {
                    problems.Add("The ZalvoTro CA was not imported: " + importFailure + " The server creates its own CA when it starts.");
                }
            }
        }
    }
