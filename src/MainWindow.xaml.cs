/*
 * Checks a GitHub repository's releases for a newer build of the application executable that sits
 * beside the launcher, and with the user's consent downloads it and unpacks it into the launcher's
 * own folder. When the window loads, it reads the installed file version (0.0.0 if the file is
 * absent) and compares it with the tag of the first release returned. If the release is newer, it
 * streams the release's first asset to a zip in a tmp folder, reporting progress, then extracts it
 * and deletes the temporary files. The launch button is enabled only when the executable exists,
 * and clicking it starts that program and closes the window.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using Octokit;

namespace Lycoris.Launcher;

public partial class MainWindow : Window
{

    
    /// <summary>
    /// Repository owner and name whose releases are queried.
    /// </summary>
    private const string Owner = "ElleMex";
    private const string Repo = "lycoris-releases";
    /// <summary>
    /// Looked up in the launcher's base directory, both for the version comparison and for
    /// launching.
    /// </summary>
    private const string ExecutableName = "Lycoris-UI.exe";
    
    private readonly GitHubClient _github;
    private readonly HttpClient _httpClient;
    public MainWindow()
    {
        InitializeComponent();
        // No credentials are set, so release queries are made anonymously.
        _github = new GitHubClient(new ProductHeaderValue("Lycoris-Launcher"));
        _httpClient = new HttpClient();
        
        // The update check runs once the window has loaded, so the status and progress controls
        // already exist.
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var executable = new FileInfo(Path.Join(AppDomain.CurrentDomain.BaseDirectory, ExecutableName));

        try
        {
            // A missing executable counts as 0.0.0, so any parseable release tag is treated as
            // newer and the update is offered.
            var currentVersion = executable.Exists  ? Version.Parse(FileVersionInfo.GetVersionInfo(executable.FullName).FileVersion!) : new Version(0, 0, 0);
            
            // Element 0 of the returned list is taken as the latest release; an empty list throws
            // and ends in the catch block.
            var latestRelease = (await _github.Repository.Release.GetAll(Owner, Repo))[0];
            var latestVersion = latestRelease.TagName;
            
            if (Version.Parse(latestVersion[1..]) <= currentVersion)
            {
                StatusText.Text = "No new releases found";
                return;
            }
            
            var result = MessageBox.Show(
                "A new version is available. Would you like to download and install it?",
                "Update Available",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result != MessageBoxResult.Yes)
            {
                StatusText.Text = "Update skipped";
                // The finally block sets this again from the same file check.
                LaunchButton.IsEnabled = executable.Exists;
                return;
            }

            // Download new version
            var asset = latestRelease.Assets[0];
            // Only the first asset is downloaded, and it is saved and opened as a zip.
            var downloadUrl = asset.BrowserDownloadUrl!;
            StatusText.Text = "Downloading update (0%)";
            UpdateProgress.IsIndeterminate = false;
            UpdateProgress.Value = 0;
            
    
            // This folder is relative to the process working directory, not the base directory
            // used for extraction.
            var downloadDirectory = Path.Join(Environment.CurrentDirectory, "tmp");
            Directory.CreateDirectory(downloadDirectory);
    
            var downloadFile = Path.Join(downloadDirectory, latestRelease.TagName + ".zip");
    
            await using var response = await _httpClient.GetStreamAsync(downloadUrl);
            await using (var fileStream = new FileStream(downloadFile, System.IO.FileMode.Create))
            {
                var buffer = new byte[8192];
                // The size from the release metadata is the denominator. For example, 4,000,000 of
                // 8,000,000 bytes shows 50.0%.
                var totalBytes = asset.Size;
                long bytesRead = 0;

                while (true)
                {
                    // A return of 0 marks the end of the stream.
                    var read = await response.ReadAsync(buffer);
                    if (read == 0) break;

                    await fileStream.WriteAsync(buffer.AsMemory(0, read));
                    bytesRead += read;

                    var progress = (double)bytesRead / totalBytes * 100;
                    // Awaits resume on the WPF UI thread, so the controls can be set directly
                    // here.
                    UpdateProgress.Value = progress;
                    StatusText.Text = $"Downloading update ({progress:F1}%)";
                }
                
                // Both streams are closed before the zip is opened, so the downloaded file is no
                // longer held by the write stream.
                response.Close();
                fileStream.Close();
                
                StatusText.Text = "Extracting files (0%)";
                UpdateProgress.Value = 0;

                var currentDir =  AppDomain.CurrentDomain.BaseDirectory;
                
                using var archive = ZipFile.OpenRead(downloadFile);
                var totalEntries = archive.Entries.Count;
                var processedEntries = 0;
                
                foreach (var entry in archive.Entries)
                {
                    // GetFullPath collapses ".." segments, so entries that resolve outside the
                    // base directory fail the check below and are skipped.
                    var filePath = Path.GetFullPath(Path.Combine(currentDir, entry.FullName));
                    
                    if (filePath.StartsWith(currentDir, StringComparison.OrdinalIgnoreCase))
                    {
                        var directoryName = Path.GetDirectoryName(filePath);
                        if (!string.IsNullOrEmpty(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        // Directory entries have an empty Name and only get their folders created.
                        // Entries whose name contains "Lycoris-Launcher" are not extracted,
                        // leaving the launcher's own files as they are.
                        if (!string.IsNullOrEmpty(entry.Name) && !entry.Name.Contains("Lycoris-Launcher"))
                        {
                            entry.ExtractToFile(filePath, true);
                        }

                        processedEntries++;
                        // Only entries inside the folder advance the count. For example, 3 of 12
                        // shows 25.0%.
                        var progress = (double)processedEntries / totalEntries * 100;
                        UpdateProgress.Value = progress;
                        StatusText.Text = $"Extracting files ({progress:F1}%)";
                    }
                }

                archive.Dispose();
                File.Delete(downloadFile);
                // Without the recursive flag this throws if tmp still holds other files, and that
                // error lands in the catch block.
                Directory.Delete(downloadDirectory);
                
                StatusText.Text = "Update complete!";
                LaunchButton.IsEnabled = true;
                UpdateProgress.Value = 100;

            }
            


            }
        catch (Exception ex)
        {
            MessageBox.Show($"Error during update: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText.Text = "Error during update";
        }
        finally
        {
            // Runs after every path, including early returns and errors, so the button always
            // reflects whether the executable exists.
            LaunchButton.IsEnabled = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExecutableName));
        }
    }

    private void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExecutableName);
            if (File.Exists(exePath))
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                };
                
                Process.Start(startInfo);
                // The launcher window closes only after the process has been started.
                Close();
            }
            else
            {
                MessageBox.Show("Lycoris.exe not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // Failures from starting the process are shown, and the window stays open.
            MessageBox.Show($"Error launching Lycoris: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
