/*
 * Drives the settings screen by copying state from the shared AppServices objects into observable
 * properties the view binds to. The constructor and each Reload pull catalog counts, OCR engine
 * status, handwriting engine state, watched folders and backup info. Relay commands carry out user
 * actions (license, backups and restore, watched folders, handwriting model setup, GEDCOM export,
 * index rebuild, re-transcription) and then call the matching Refresh method so the bound state
 * matches the services again. Handwriting settings flow both ways: RefreshHandwriting writes the
 * engine's settings into SkipBlankTiles and SelectedDevice, and their change handlers write the
 * user's picks back and save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Heirloom.Core;
using Heirloom.Core.Backup;
using Heirloom.Core.Delivery;
using Heirloom.Core.Export;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;
using Heirloom.Ocr.Windows;

namespace Heirloom.App.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        public MainViewModel Main { get; }

        /// <summary>
        /// Computed, so it raises no change notice of its own; RefreshWatched raises it after
        /// refilling WatchedFolders.
        /// </summary>
        public bool HasWatchedFolders => WatchedFolders.Count > 0;

        /// <summary>
        /// Read live from the license service on each get; the handler attached in the constructor
        /// raises the change notice.
        /// </summary>
        public string LicenseStatus => AppServices.License.State.Status;

        [RelayCommand]
        private void EnterLicense()
        {
            // Modal, so this command returns only when the window closes; setting Owner ties the
            // dialog to the main window.
            new LicenseWindow(null) { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        [RelayCommand]
        private void BuyLicense()
        {
            // UseShellExecute must be true for the shell to open the address in the default
            // browser rather than trying to run it as a program.
            Process.Start(new ProcessStartInfo("https://bluefernlabs.example/kindredink/#pricing") { UseShellExecute = true });
        }

        [RelayCommand]
        private async Task DeactivateLicense()
        {
            // Only an explicit Yes goes on; No or closing the box leaves the license untouched.
            if (MessageBox.Show(
                    "Release this computer’s license seat? Your archive and exports remain available.",
                    "Kindred Ink",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                await AppServices.License.DeactivateAsync();
            }
            catch (Exception)
            {
                // Any exception from deactivation gets this same message, whatever its cause.
                MessageBox.Show("Could not deactivate. Check your connection and try again.",
                    "Kindred Ink");
            }
        }

        /// <summary>
        /// The separator and update status are appended only when the status is non-empty. This is
        /// not observable, so Reload raises its change notice.
        /// </summary>
        public string Version => $"Kindred Ink {App.Version} · Bluefern Labs" +
            (UpdateService.Status.Length > 0 ? " · " + UpdateService.Status : "");

        /// <summary>
        /// These counts are filled from Catalog.Stats in Reload and are not updated between
        /// reloads.
        /// </summary>
        [ObservableProperty] private int _items;
        [ObservableProperty] private int _transcribed;
        [ObservableProperty] private int _people;
        [ObservableProperty] private int _dates;
        [ObservableProperty] private long _totalBytes;

        /// <summary>
        /// Set once when the view model is built; Reload does not refresh it.
        /// </summary>
        [ObservableProperty] private string _dataFolder = HeirloomPaths.DataRoot;
        [ObservableProperty] private string _lastExport = "";
        [ObservableProperty] private string _lastOcrError = "";

        [ObservableProperty] private string _handwritingStatus = "";
        [ObservableProperty] private bool _handwritingReady;
        [ObservableProperty] private bool _handwritingLocating;
        [ObservableProperty] private string _handwritingPaths = "";
        [ObservableProperty] private bool _skipBlankTiles = true;
        /// <summary>The GPU picker: "Auto", "CPU only", or a specific device's name.</summary>
        [ObservableProperty] private string _selectedDevice = "Auto (fastest available GPU)";
        /// <summary>
        /// Rebuilt by RefreshHandwriting: the Auto entry first, then each non-CPU device's display
        /// name, then "CPU only". OnSelectedDeviceChanged depends on the "Auto" and "CPU" prefixes
        /// of the first and last entries.
        /// </summary>
        public ObservableCollection<string> Devices { get; } = new();
        [ObservableProperty] private string _memoryLabel = "";
        [ObservableProperty] private string _watchError = "";

        /// <summary>True while setting the picker to match settings, so selecting it doesn't
        /// ask Kindred to reload the model.</summary>
        private bool _refreshingDevices;
        /// <summary>
        /// Also runs when RefreshHandwriting copies the saved value back in; the equality check
        /// means that case neither writes nor saves.
        /// </summary>
        partial void OnSkipBlankTilesChanged(bool value)
        {
            var engine = AppServices.Handwriting;
            if (engine.Settings.SkipBlankTiles != value)
            {
                engine.Settings.SkipBlankTiles = value;
                engine.Settings.Save();
            }
        }

        partial void OnSelectedDeviceChanged(string value)
        {
            // Picks made while RefreshHandwriting rebuilds the list are ignored, as are null or
            // empty values, so the list rebuild cannot save settings or recurse into another
            // refresh.
            if (_refreshingDevices || string.IsNullOrEmpty(value)) return;
            var engine = AppServices.Handwriting;
            // Captured before the branches below change GpuLayers, so the later comparison can
            // tell whether the layer count really changed.
            var layers = engine.Settings.GpuLayers;

            string device;
            // Auto and a named device both set GpuLayers to 99; CPU only sets it to 0.
            if (value.StartsWith("Auto", StringComparison.OrdinalIgnoreCase))
            {
                device = "auto";
                engine.Settings.GpuLayers = 99;
            }
            else if (value.StartsWith("CPU", StringComparison.OrdinalIgnoreCase))
            {
                device = "CPU";
                engine.Settings.GpuLayers = 0;
            }
            else
            {
                // A display name is mapped back to the device's Id. If no device has that name,
                // the text itself is stored as the device.
                device = engine.AvailableDevices
                    .FirstOrDefault(d => d.DisplayName == value)?.Id ?? value;
                engine.Settings.GpuLayers = 99;
            }

            // Only a real change of device or GPU layers is saved and triggers a handwriting
            // refresh, so reselecting the current device does nothing.
            if (engine.Settings.Device != device || engine.Settings.GpuLayers != layers)
            {
                // Example: moving from Auto (device "auto", 99 layers) to CPU only gives device
                // "CPU" and 0 layers, so both differ and the settings are saved. Picking Auto
                // again while on Auto leaves both unchanged and nothing is saved.
                engine.Settings.Device = device;
                engine.Settings.Save();
                // The refresh rebuilds Devices under the guard and reselects the entry that
                // matches the settings just saved.
                RefreshHandwriting();
            }
        }
        /// <summary>
        /// A plain List, so adding items notifies no one; Reload raises the property change after
        /// refilling it.
        /// </summary>
        public List<EngineStatus> Engines { get; } = new();

        public SettingsViewModel(MainViewModel main)
        {
            Main = main;
            // BeginInvoke queues the notice on the UI dispatcher, so the event can be raised from
            // any thread without touching bindings off the UI thread.
            AppServices.License.Changed += () =>
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => OnPropertyChanged(nameof(LicenseStatus))));
            // Fills every bound property before the view first reads them.
            Reload();
        }

        public void Reload()
        {
            var stats = AppServices.Catalog.Stats();
            Items = stats.Items;
            Transcribed = stats.Transcribed;
            People = stats.People;
            Dates = stats.Dates;
            TotalBytes = stats.TotalBytes;

            Engines.Clear();
            foreach (var engine in AppServices.Ocr.Engines)
            {
                // Only the Windows OCR engine gets a status row; any other engine in the list is
                // skipped.
                if (engine is WindowsOcrEngine windows)
                {
                    var languages = WindowsOcrEngine.InstalledLanguages();
                    Engines.Add(new EngineStatus("Printed text",
                        windows.IsAvailable
                            ? "Built into Windows · languages: " + string.Join(", ", languages)
                            : "Windows OCR isn't available on this PC. " +
                              "Add a language pack with OCR in Windows Settings → Language.",
                        windows.IsAvailable));
                }
            }
            OnPropertyChanged(nameof(Engines));
            OnPropertyChanged(nameof(Version));
            // A null error becomes an empty string, so the bound text is never null.
            LastOcrError = AppServices.Pipeline.LastError ?? "";
            RefreshHandwriting();
            RefreshWatched();
            RefreshBackups();
            // WorkingSet is in bytes and is divided by 1,048,576 to get MB. For example,
            // 314,572,800 bytes shows as "300 MB".
            MemoryLabel = $"Heirloom is using {Environment.WorkingSet / 1_048_576.0:N0} MB of memory right now.";
        }

        // ---- Backups ----------------------------------------------------------

        [ObservableProperty] private string _backupStatus = "";
        [ObservableProperty] private bool _backupBusy;
        [ObservableProperty] private bool _restorePending;
        [ObservableProperty] private string _autoBackupLabel = "";

        private void RefreshBackups()
        {
            // Only files whose names start with "auto-" count as automatic backups.
            RestorePending = BackupService.RestorePending;
            var automatic = BackupService.ListAutomatic()
                .Where(b => Path.GetFileName(b.Path).StartsWith("auto-"))
                .ToList();
            // When there are none, an explanation is shown. Otherwise the label uses the first
            // entry, in the order ListAutomatic returns them, for its date and scan count.
            AutoBackupLabel = automatic.Count == 0
                ? "Kindred Ink also keeps a small automatic backup once a week (the last four). " +
                  "The first one is made a minute after you open the app."
                : $"Automatic backups: weekly, last one {automatic[0].Created:MMMM d} " +
                  $"({automatic[0].Items:N0} scans). The last four are kept.";
        }

        [RelayCommand]
        private async Task BackUpNowAsync()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save a backup of your archive",
                Filter = "Kindred Ink backup|*.heirloom-backup",
                FileName = $"Kindred Ink {DateTime.Now:yyyy-MM-dd}.heirloom-backup",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            // ShowDialog returns bool?, so both Cancel and null end the command here.
            if (dialog.ShowDialog() != true) return;

            BackupBusy = true;
            // Progress is created on the UI thread, so reports from the worker task are posted
            // back to it and BackupStatus is set on the UI thread.
            var progress = new Progress<string>(s => BackupStatus = s);
            try
            {
                // Task.Run keeps the archive copy off the UI thread; progress messages replace the
                // status text while it runs.
                var info = await Task.Run(() =>
                    BackupService.Create(AppServices.Catalog, dialog.FileName, App.Version, true, progress));
                // Bytes are shown in MB to one decimal place. For example, 5,242,880 bytes shows
                // as "5.0 MB".
                BackupStatus = $"Saved {Path.GetFileName(info.Path)} · {info.Items:N0} scans, " +
                               $"{info.Transcribed:N0} with text, {info.People:N0} people · " +
                               $"{info.Bytes / 1_048_576.0:N1} MB";
            }
            catch (Exception ex)
            {
                BackupStatus = "The backup couldn't be saved: " + ex.Message;
            }
            finally
            {
                // Runs on success and on failure, so the busy flag never stays set.
                BackupBusy = false;
            }
        }

        [RelayCommand]
        private void Restore()
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var startFolder = documents;
            try
            {
                // The dialog starts in Documents unless Documents has no backup files and the
                // app's backup folder has some.
                bool documentsHasBackups = Directory.Exists(documents) &&
                                           Directory.EnumerateFiles(documents, "*.heirloom-backup").Any();
                if (!documentsHasBackups && Directory.Exists(BackupService.BackupDir) &&
                    Directory.EnumerateFiles(BackupService.BackupDir, "*.heirloom-backup").Any())
                {
                    startFolder = BackupService.BackupDir;
                }
            }
            catch
            {
                // An unreadable folder just means starting in Documents.
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose a Kindred Ink backup to restore",
                Filter = "Kindred Ink backup|*.heirloom-backup",
                InitialDirectory = startFolder,
            };
            if (dialog.ShowDialog() != true) return;

            // A null result means the file could not be read as a backup, and nothing else is
            // done.
            var info = BackupService.Inspect(dialog.FileName);
            if (info == null)
            {
                MessageBox.Show("That file isn't a Kindred Ink backup, or it's damaged.",
                    "Kindred Ink", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Current counts are shown next to the backup's counts so the user can compare before
            // replacing.
            var now = AppServices.Catalog.Stats();
            if (MessageBox.Show(
                    $"Restore the backup from {info.Created:MMMM d, yyyy 'at' h:mm tt}?\n\n" +
                    $"Backup: {info.Items:N0} scans, {info.Transcribed:N0} with text, {info.People:N0} people\n" +
                    $"Now:     {now.Items:N0} scans, {now.Transcribed:N0} with text, {now.People:N0} people\n\n" +
                    "Anything you've added since that backup will be replaced. Your current catalog is kept " +
                    "in the backups folder, so this can be undone.\n\nKindred Ink will restart to finish.",
                    "Restore backup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // Staging only prepares the restore; the restart finishes it. If staging throws,
                // the restart is never reached.
                BackupService.StageRestore(dialog.FileName);
                App.Restart();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Kindred Ink", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Refreshes RestorePending and the backup label after a failure.
                RefreshBackups();
            }
        }

        [RelayCommand]
        private void OpenBackupFolder()
        {
            // Creating the folder first means the shell always has a real folder to open; the call
            // does nothing if it already exists.
            Directory.CreateDirectory(BackupService.BackupDir);
            Process.Start(new ProcessStartInfo(BackupService.BackupDir) { UseShellExecute = true });
        }

        public ObservableCollection<string> WatchedFolders { get; } = new();

        private void RefreshWatched()
        {
            // Cleared and refilled from the watcher so removed folders disappear from the list.
            WatchedFolders.Clear();
            foreach (var f in AppServices.Watcher.Folders) WatchedFolders.Add(f);
            OnPropertyChanged(nameof(HasWatchedFolders));
            WatchError = AppServices.Watcher.LastError ?? "";
        }

        [RelayCommand]
        private void AddWatchedFolder()
        {
            var picker = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose a folder your scanner saves into",
            };
            if (picker.ShowDialog() != true) return;
            // After adding, RefreshWatched shows whatever LastError the watcher reports.
            AppServices.Watcher.Add(picker.FolderName);
            RefreshWatched();
        }

        [RelayCommand]
        private void RemoveWatchedFolder(string? folder)
        {
            // A null command parameter is ignored.
            if (folder == null) return;
            AppServices.Watcher.Remove(folder);
            RefreshWatched();
        }

        [RelayCommand]
        private void DownloadHandwriting()
        {
            // The handwriting section refreshes only when the offer returns true.
            if (AppServices.OfferHandwritingDownload()) RefreshHandwriting();
        }

        private void RefreshHandwriting()
        {
            var engine = AppServices.Handwriting;
            HandwritingReady = engine.IsAvailable;
            HandwritingLocating = engine.Locating;
            HandwritingStatus = engine.Status;
            var settings = engine.Settings;
            // When the engine is available, the tool, model and projector paths each go on their
            // own line; otherwise its last error is shown instead.
            HandwritingPaths = engine.IsAvailable
                ? $"{settings.CliPath}\n{settings.ModelPath}\n{settings.MmprojPath}"
                : engine.LastError ?? "";
            // This fires OnSkipBlankTilesChanged, but the values are equal, so nothing is saved.
            SkipBlankTiles = settings.SkipBlankTiles;

            var installed = ModelDownloadJob.ReadInstalled();
            var downloading = AppServices.ActiveDownload != null;
            // Downloading is offered only when the engine is missing and no download is already
            // running.
            HandwritingCanDownload = !engine.IsAvailable && !downloading;
            // An active download takes priority. Next, a download record whose model path matches
            // the one in use, ignoring case, shows its date and runtime. Otherwise an available
            // engine is described as using files the user chose.
            HandwritingSource = downloading
                ? "Downloading now. Progress shows at the bottom left."
                : installed is not null && engine.IsAvailable &&
                  string.Equals(installed.ModelPath, settings.ModelPath, StringComparison.OrdinalIgnoreCase)
                    ? $"Downloaded {installed.InstalledUtc.ToLocalTime():MMMM d, yyyy} · runtime {installed.RuntimeId}"
                    : engine.IsAvailable ? "Using model files you pointed Kindred Ink to." : "";

            // While set, OnSelectedDeviceChanged ignores the clears and selections below; finally
            // resets it even if building the list throws.
            _refreshingDevices = true;
            try
            {
                Devices.Clear();
                Devices.Add("Auto (fastest available GPU)");
                foreach (var device in engine.AvailableDevices)
                    if (!device.IsCpu) Devices.Add(device.DisplayName);
                Devices.Add("CPU only");

                // CPU only wins when layers are 0 or less, or the device is "CPU"; a blank device
                // or "auto" selects Auto; otherwise the device Id is matched to its display name,
                // falling back to the raw Id. Example: device "auto" with GpuLayers 0 shows "CPU
                // only".
                SelectedDevice = settings.GpuLayers <= 0 ||
                                 string.Equals(settings.Device, "CPU", StringComparison.OrdinalIgnoreCase)
                    ? "CPU only"
                    : string.IsNullOrWhiteSpace(settings.Device) ||
                      string.Equals(settings.Device, "auto", StringComparison.OrdinalIgnoreCase)
                        ? "Auto (fastest available GPU)"
                        : engine.AvailableDevices.FirstOrDefault(
                            d => string.Equals(d.Id, settings.Device,
                                StringComparison.OrdinalIgnoreCase))?.DisplayName ?? settings.Device;
            }
            finally
            {
                _refreshingDevices = false;
            }
        }

        /// <summary>
        /// Set only by RefreshHandwriting.
        /// </summary>
        [ObservableProperty] private bool _handwritingCanDownload;
        [ObservableProperty] private string _handwritingSource = "";

        [RelayCommand]
        private async Task LocateHandwritingAsync()
        {
            // This interim status shows while the search runs. The refresh in finally replaces it
            // with the engine's own status even if LocateAsync throws, and the exception still
            // propagates.
            HandwritingLocating = true;
            HandwritingStatus = "Looking for the model on this PC…";
            try
            {
                await AppServices.Handwriting.LocateAsync();
            }
            finally
            {
                RefreshHandwriting();
            }
        }

        /// <summary>Lets the user point Kindred at a folder they've copied the
        /// two model files into themselves, for PCs with no internet at all.</summary>
        [RelayCommand]
        private async Task ChooseModelFolderAsync()
        {
            var picker = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose the folder that holds llama-mtmd-cli.exe and the Gemma 3 model files",
            };
            // Cancelling the picker leaves the engine and the status untouched.
            if (picker.ShowDialog() != true) return;

            HandwritingLocating = true;
            HandwritingStatus = $"Looking in {picker.FolderName}…";
            try
            {
                // As with LocateHandwritingAsync, the refresh in finally runs whether or not the
                // folder is accepted.
                await AppServices.Handwriting.UseFolderAsync(picker.FolderName);
            }
            finally
            {
                RefreshHandwriting();
            }
        }

        [RelayCommand]
        private void OpenDataFolder()
        {
            // UseShellExecute lets the shell open the folder in a file window.
            Process.Start(new ProcessStartInfo(HeirloomPaths.DataRoot) { UseShellExecute = true });
        }

        [RelayCommand]
        private void ExportGedcom()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export for your family tree program",
                Filter = "GEDCOM file|*.ged",
                FileName = $"Kindred Ink-{DateTime.Now:yyyy-MM-dd}.ged",
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Any exception is reported in LastExport rather than a message box.
                GedcomExporter.Export(AppServices.Catalog, dialog.FileName);
                LastExport = "Saved " + dialog.FileName;
            }
            catch (Exception ex)
            {
                LastExport = "Export failed: " + ex.Message;
            }
        }

        [RelayCommand]
        private void RebuildIndex()
        {
            // Runs on the UI thread, so the confirmation appears only after the rebuild returns.
            AppServices.Catalog.RebuildIndex();
            MessageBox.Show("Search index rebuilt.", "Kindred Ink", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        [RelayCommand]
        private void RetranscribeAll()
        {
            if (MessageBox.Show("Run text recognition again on every scan? Text you've corrected by hand is kept.",
                    "Kindred Ink", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Each item is only queued with the retranscribe flag; the pipeline does the work
            // later, and this command does not wait for it.
            foreach (ArchiveItem item in AppServices.Catalog.AllItems())
                AppServices.Pipeline.Enqueue(item.Id, retranscribe: true);
        }
    }
}
