namespace ZalvoTro.Server.Install;

/// <summary>
/// The installer's answers as "key=value" lines, read back by `--install-step`;
/// unknown keys are ignored.
/// </summary>
/// <param name="Update">Keep the settings, only clean up.</param>
/// <param name="ServerPassword">The password for the server's Config pages.</param>
/// <param name="CaPath">An own CA and key, "" for a new ZalvoTro CA.</param>
/// <param name="CaPassword">The CA's password.</param>
/// <param name="Existing">Installing over an existing installation: without a
/// previous manifest, the files missing from the new manifest are removed.
/// Update implies it.</param>
public sealed record InstallAnswers(bool Update, string ServerPassword, string CaPath, string CaPassword, ServerSettings Settings, bool Existing = false, string LicenseUrl = "")
    {
        public static InstallAnswers Parse(string text)
        {
            // Keys ignore case, and a later duplicate line overwrites an earlier one.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in text.Split('\n'))
            {
                var separator = line.IndexOf('=');
                // Lines without '=' or starting with '=' are skipped.
                if (separator > 0)
                {
                    // Only the key is trimmed. The value loses just a CR from CRLF files, so
                    // spaces inside passwords survive.
                    values[line[..separator].Trim()] = line[(separator + 1)..].TrimEnd('\r');
                }
            }

            string Get(string key) => values.GetValueOrDefault(key, "");
            // A missing or non-numeric value keeps the ServerSettings default.
            int Number(string key, int fallback) => int.TryParse(Get(key).Trim(), out var number) ? number : fallback;

            var settings = new ServerSettings();
            settings = settings with
            {
                    HttpPort = Number("httpPort", settings.HttpPort), HttpsPort = Number("httpsPort", settings.HttpsPort), RtpPortStart = Number("rtpPortStart", settings.RtpPortStart), RtpPortEnd = Number("rtpPortEnd", settings.RtpPortEnd), OscPort = Number("oscPort", settings.OscPort), PublicHostName = Get("publicHostName").Trim(), PublicAddress = Get("publicAddress").Trim(), ClientId = Get("clientId").Trim(),
            };
            // Only exactly "1" counts as true; "true" or "yes" is false.
            var update = Get("update") == "1";
            // Passwords are passed untrimmed. Update forces Existing to true.
            return new InstallAnswers(update, Get("serverPassword"), Get("caPath").Trim(), Get("caPassword"), settings, update || Get("existing") == "1", Get("licenseUrl").Trim());
        }
    }
