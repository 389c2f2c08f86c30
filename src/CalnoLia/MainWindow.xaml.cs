/*
 * Checks an installed add-on's version against an update server and, when the server reports a
 * higher number, replaces the add-on's files and records the new number. The constructor fills the
 * directory box from the registry. The check button then reads the local config.json under that
 * directory, fetches the server's JSON, compares the two integers and, once the user agrees, calls
 * the download routine. That routine tries to end a running VoiceAttack process, streams the
 * archive to a temp file while driving the progress bar, test-extracts it, empties Apps\XanderAI,
 * extracts again and writes the version back. The directory box text is the state these steps
 * share.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace CalnoLia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Walks the subkeys of the machine-wide Uninstall key and returns the InstallLocation of
        /// the first one whose DisplayName contains "VoiceAttack" (a case-sensitive match). It
        /// returns null when the key cannot be opened, no entry matches, or the matching entry has
        /// no string InstallLocation.
        /// </summary>
        private string GetVoiceAttackInstallPath()
        {
            string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstallKey))
            {
                if (key != null)
                {
                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        using (var subKey = key.OpenSubKey(subKeyName))
                        {
                            if (subKey != null)
                            {
                                string displayName = subKey.GetValue("DisplayName") as string;
                                if (displayName != null && displayName.Contains("VoiceAttack"))
                                {
                                    return subKey.GetValue("InstallLocation") as string;
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }


        public MainWindow()
        {
            InitializeComponent();

            // Get the VoiceAttack install location and set it to the DirectoryTextBox
            string installLocation = GetVoiceAttackInstallPath();
            // A null or empty result leaves the box's initial text in place.
            if (!string.IsNullOrEmpty(installLocation))
            {
                DirectoryTextBox.Text = installLocation;
            }
        }

        /// <summary>
        /// Returns the integer "Version" from &lt;baseDirectory&gt;\xanderai\config.json, or null
        /// when the file or property is missing or the value is not integer text; "Version": 3 and
        /// "Version": "3" both give 3, while 3.5 gives null. Malformed JSON or an unreadable file
        /// throws, and CheckForUpdate_Click catches that.
        /// </summary>
        private int? ReadVersionFromConfig(string baseDirectory)
        {
            var configPath = Path.Combine(baseDirectory, "xanderai", "config.json");
            if (!File.Exists(configPath))
            {
                return null;
            }

            var json = File.ReadAllText(configPath);
            JObject jsonObj = JObject.Parse(json);
            if (int.TryParse(jsonObj["Version"]?.ToString(), out int version))
            {
                return version;
            }

            return null;
        }

        /// <summary>
        /// Fetches the JSON at the UpdateServerUrl app setting and returns its Version and
        /// DownloadUrl. Network errors, error statuses, bad JSON and a non-integer Version all
        /// collapse to (null, null), so callers test only the version. DownloadUrl can still be
        /// null when Version parses.
        /// </summary>
        private async Task<(int?, string)> FetchLatestVersionFromServer()
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    var response = await client.GetStringAsync(ConfigurationManager.AppSettings["UpdateServerUrl"]);
                    JObject json = JObject.Parse(response);
                    if (int.TryParse(json["Version"]?.ToString(), out int version))
                    {
                        string downloadUrl = json["DownloadUrl"]?.ToString();
                        return (version, downloadUrl);
                    }
                    return (null, null);
                }
                catch
                {
                    return (null, null);
                }
            }
        }

        /// <summary>
        /// Shows a message and returns false when killing a VoiceAttack process throws. Returns
        /// true once one process has been killed and has exited, or when none is running.
        /// </summary>
        private bool TerminateVoiceAttackProcess()
        {
            var processes = System.Diagnostics.Process.GetProcessesByName("VoiceAttack");
            foreach (var process in processes)
            {
                try
                {
                    process.Kill();
                    // Waiting makes sure the process is gone before DownloadAndUpdate starts
                    // deleting files under the install directory.
                    process.WaitForExit();
                    return true;
                }
                catch
                {
                    MessageBox.Show("Failed to close VoiceAttack. Please close it manually and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Empties the folder but keeps the folder itself, so the later extraction target still
        /// exists. It throws if the folder is missing or an entry cannot be deleted, for example a
        /// read-only file, which can leave the folder partly emptied.
        /// </summary>
        private void DeleteFilesInDirectory(string directoryPath)
        {
            DirectoryInfo directory = new DirectoryInfo(directoryPath);

            // Delete all files in the directory
            foreach (FileInfo file in directory.GetFiles())
            {
                file.Delete();
            }

            // Delete all subdirectories inside the directory
            foreach (DirectoryInfo subDir in directory.GetDirectories())
            {
                subDir.Delete(true); // Recursively delete subdirectories and their contents
            }
        }

        /// <summary>
        /// ZipFile.ExtractToDirectory creates the destination if needed and throws when an entry
        /// would overwrite an existing file, which is why the target folder is emptied first.
        /// </summary>
        private void ExtractZipToDirectory(string zipPath, string destinationDirectory)
        {
            ZipFile.ExtractToDirectory(zipPath, destinationDirectory);
        }

        /// <summary>
        /// Rewrites only the Version property and keeps the other JSON properties. A missing file
        /// is skipped without error, so in that case the new number is not recorded.
        /// </summary>
        private void UpdateVersionInConfig(string configFilePath, int newVersion)
        {
            if (!File.Exists(configFilePath))
            {
                return;
            }

            var json = File.ReadAllText(configFilePath);
            JObject jsonObj = JObject.Parse(json);
            jsonObj["Version"] = newVersion; // Update version

            File.WriteAllText(configFilePath, jsonObj.ToString()); // Save back to the config file
        }

        /// <summary>
        /// Returns false, after showing a message, when VoiceAttack could not be closed or the
        /// download status is not a success. Network, disk and archive failures throw to
        /// CheckForUpdate_Click instead. The version lives in xanderai\config.json, while the files
        /// go to Apps\XanderAI under the same base directory.
        /// </summary>
        private async Task<bool> DownloadAndUpdate(string downloadUrl, string targetDirectory, int newVersion)
        {
            // Terminate VoiceAttack before updating
            if (!TerminateVoiceAttackProcess())
            {
                return false; // If failed to terminate, don't proceed with the update
            }

            using (HttpClient client = new HttpClient())
            {
                // Download the ZIP file
                var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                // ResponseHeadersRead made GetAsync return once the headers arrived, so the body
                // is streamed below in chunks rather than buffered whole.
                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show("Failed to download update.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // Show progress bar while downloading
                long? totalBytes = response.Content.Headers.ContentLength;
                using (var download = await response.Content.ReadAsStreamAsync())
                {
                    // GetTempFileName already creates an empty file, so FileMode.Create below
                    // truncates it instead of failing.
                    string tempFilePath = Path.GetTempFileName();
                    using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];  // 80 KB buffer
                        long totalRead = 0;

                        DownloadProgressBar.Visibility = Visibility.Visible;
                        if (totalBytes.HasValue)
                        {
                            // Maximum and Value are both in bytes; a 1,000,000-byte archive with
                            // 81,920 bytes read shows about 8%.
                            DownloadProgressBar.Maximum = totalBytes.Value;
                        }
                        else
                        {
                            // With no Content-Length header, for example on a chunked response,
                            // the bar only animates and Value has no visible effect.
                            DownloadProgressBar.IsIndeterminate = true;
                        }

                        int bytesRead;
                        while ((bytesRead = await download.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            totalRead += bytesRead;
                            // Without ConfigureAwait(false), these awaits resume on the WPF UI
                            // thread, so the bar can be set directly.
                            DownloadProgressBar.Value = totalRead;
                        }
                    }

                    // Hide progress bar once download is done
                    DownloadProgressBar.Visibility = Visibility.Hidden;

                    // Extract to a scratch folder first, so that a bad archive fails before the installed files are deleted
                    string scratchDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    ExtractZipToDirectory(tempFilePath, scratchDirectory);
                    // The scratch copy only tests the archive; the real extraction below reads the
                    // same temp file again.
                    Directory.Delete(scratchDirectory, true);

                    // Delete all files in the target directory
                    DeleteFilesInDirectory(Path.Combine(targetDirectory, "Apps", "XanderAI"));

                    // Extract the downloaded ZIP file to the target directory
                    ExtractZipToDirectory(tempFilePath, Path.Combine(targetDirectory, "Apps", "XanderAI"));

                    // Update the version in config.json after successful update
                    string configFilePath = Path.Combine(targetDirectory, "xanderai", "config.json");
                    // This runs only after extraction succeeded, so a failed install keeps the old
                    // number and a later check offers the update again.
                    UpdateVersionInConfig(configFilePath, newVersion);
                }
            }
            return true;
        }


        /// <summary>
        /// Handles the check button. A config read that throws is mapped to null, and a fetch
        /// failure arrives as null, so these failures end in a message box and a return instead of
        /// an exception escaping this async void handler.
        /// </summary>
        private async void CheckForUpdate_Click(object sender, RoutedEventArgs e)
        {
            int? currentVersion;
            try
            {
                currentVersion = ReadVersionFromConfig(DirectoryTextBox.Text);
            }
            catch
            {
                currentVersion = null;
            }
            if (currentVersion == null)
            {
                MessageBox.Show("Unable to read current version.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var (serverVersion, downloadUrl) = await FetchLatestVersionFromServer();
            if (serverVersion == null)
            {
                MessageBox.Show("Unable to fetch update information.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Plain integer comparison: local 3 against server 4 offers the update, while an equal
            // or lower server number reports the current version as latest.
            if (currentVersion < serverVersion)
            {
                var result = MessageBox.Show("An update is available! Would you like to download and update now?", "Update Available", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                {
                    // The directory is validated only here, after the version was already read
                    // from it, and only when the user chose to update.
                    if (DirectoryTextBox.Text == "Select directory..." || string.IsNullOrEmpty(DirectoryTextBox.Text))
                    {
                        MessageBox.Show("Please select a valid directory first in order to update.", "Directory Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (!Directory.Exists(DirectoryTextBox.Text))
                    {
                        MessageBox.Show("The directory entered does not exist. Please select a valid directory.", "Invalid Directory", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    MessageBox.Show("Downloading and installing update. Please wait...", "Updating", MessageBoxButton.OK, MessageBoxImage.Information);
                    try
                    {
                        // serverVersion is non-null here because the null case returned earlier;
                        // downloadUrl is passed on as received.
                        if (!await DownloadAndUpdate(downloadUrl, DirectoryTextBox.Text, serverVersion.Value))
                        {
                            // False means DownloadAndUpdate already showed its own error, so no
                            // second message follows.
                            return;
                        }
                    }
                    catch
                    {
                        // The exception can arrive mid-download while the bar is visible, so it is
                        // hidden here too.
                        DownloadProgressBar.Visibility = Visibility.Hidden;
                        MessageBox.Show("Failed to install update.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    MessageBox.Show("Update installed successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("You are already at the latest version.", "No Update Available", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms folder dialog is used from WPF; cancelling it leaves the box text
            // unchanged.
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DirectoryTextBox.Text = dialog.SelectedPath;
            }
        }
    }
}
