/*
 * Watches the user's main folders and, when a switch file exists, removable drives, and checks
 * every new, changed or renamed file against a signature table loaded from a text file at startup.
 * The constructor hides the window and calls InitializeMonitoring, which loads the table, builds
 * the folder list, reads the USB switch and starts watchers in that order. Watcher callbacks and
 * drive scans all end in CheckFileForThreats, which matches the file by path, name, SHA-256 hash
 * and then content, logs a hit once per path and shows a message on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Management;
using Microsoft.Win32;
using RealTimeDecibel.Properties;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Resources;
using System.Drawing;
using System.Security.Principal;
using System.Threading.Tasks;

namespace RealTimeDecibel
{
    public partial class Form1 : Form
    {
        // Словари для базы вирусов
        private Dictionary<string, Dictionary<string, string>> virusDefinitions;
        /// <summary>
        /// Folders watched from startup; a folder that does not exist then is skipped and never
        /// watched later.
        /// </summary>
        private List<string> monitoredDirectories;
        /// <summary>
        /// Created only when the USB switch is on, so it stays null otherwise, which OnFormClosing
        /// checks.
        /// </summary>
        private ManagementEventWatcher usbWatcher;
        private bool monitorUSB = false;

        /// <summary>
        /// Holds every live watcher, for folders and drives alike, so each stays referenced and can
        /// be disposed on close or replaced when a drive returns.
        /// </summary>
        private List<FileSystemWatcher> directoryWatchers = new List<FileSystemWatcher>();

        public Form1()
        {
            InitializeComponent();            
            
            // Делаем форму полностью невидимой
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            // Zero opacity plus an off-screen location keeps the window unseen even while it
            // counts as shown; Manual start position makes the form use Location as given.
            this.Opacity = 0;
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(-2000, -2000); // За пределами экрана

            // Инициализируем мониторинг
            InitializeMonitoring();
        }

        private void InitializeMonitoring()
        {
            Hide();

            // The table is filled before any watcher starts, so no callback can read a null
            // virusDefinitions.
            LoadVirusDefinitions();

            monitoredDirectories = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
            };

            // The switch must be read here, because the check below decides whether USB watching
            // starts at all.
            CheckUSBMonitoringSetting();
            InitializeDirectoryWatchers();
            if (monitorUSB)
            {
                InitializeUSBWatcher();
            }
        }

        private void CheckUSBMonitoringSetting()
        {
            Hide();
            // A relative path, so it is resolved against the working directory; only the file's
            // presence counts, not its content.
            string usbSettingsPath = Path.Combine("Settings", "Usb", "On");
            monitorUSB = File.Exists(usbSettingsPath);
        }

        private void InitializeDirectoryWatchers()
        {
            Hide();

            foreach (string dir in monitoredDirectories)
            {
                if (Directory.Exists(dir))
                {
                    // With LastWrite in the filter, writes raise Changed, so a file can be checked
                    // several times while it is being written; IncludeSubdirectories covers the
                    // whole tree.
                    var watcher = new FileSystemWatcher
                    {
                        Path = dir,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                        Filter = "*.*",
                        EnableRaisingEvents = true,
                        IncludeSubdirectories = true
                    };

                    watcher.Created += OnFileCreated;
                    watcher.Changed += OnFileCreated;
                    watcher.Renamed += OnFileRenamed;

                    directoryWatchers.Add(watcher);
                }
            }
        }

        private void InitializeUSBWatcher()
        {
            try
            {
                // In Win32_VolumeChangeEvent, EventType 2 is a device arrival, so only newly
                // attached volumes raise EventArrived.
                var query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2");
                usbWatcher = new ManagementEventWatcher(query);
                usbWatcher.EventArrived += new EventArrivedEventHandler(USBDeviceInserted);
                usbWatcher.Start();

                // Picks up drives attached before startup; a drive seen both here and by the event
                // gets one watcher, since MonitorUSBDrive replaces any older one.
                MonitorExistingUSBDrives();
            }
            catch (Exception ex)
            {
                // If WMI setup fails, only the error is written; folder watching carries on.
                Console.WriteLine($"Ошибка инициализации USB мониторинга: {ex.Message}");
            }
        }

        private void MonitorExistingUSBDrives()
        {
            // IsReady leaves out removable slots with no media, whose root could not be read.
            var usbDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady);
            foreach (var drive in usbDrives)
            {
                MonitorUSBDrive(drive.RootDirectory.FullName);
            }
        }

        private void USBDeviceInserted(object sender, EventArrivedEventArgs e)
        {
            try
            {
                string driveName = e.NewEvent.Properties["DriveName"].Value.ToString();
                // EventArrived runs on a WMI thread; Invoke moves the work to the UI thread, so
                // directoryWatchers is changed there.
                this.Invoke(new MethodInvoker(() => {
                    MonitorUSBDrive(driveName);
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка обработки USB устройства: {ex.Message}");
            }
        }

        private void MonitorUSBDrive(string drivePath)
        {
            // A drive removed between the event and this call is skipped.
            if (Directory.Exists(drivePath))
            {
                // A drive attached again at the same path replaces the watcher left from before.
                foreach (var oldWatcher in directoryWatchers.Where(w => w.Path == drivePath).ToList())
                {
                    oldWatcher.Dispose();
                    directoryWatchers.Remove(oldWatcher);
                }

                var watcher = new FileSystemWatcher
                {
                    Path = drivePath,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    Filter = "*.*",
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = true
                };

                watcher.Created += OnFileCreated;
                watcher.Changed += OnFileCreated;
                watcher.Renamed += OnFileRenamed;
                directoryWatchers.Add(watcher);

                // The watcher is started before the scan, so files written during the scan are
                // still caught. The scan runs on a pool thread and leaves the message loop free.
                Task.Run(() => CheckExistingFilesOnUSB(drivePath));
            }
        }

        /// <summary>
        /// Walks the drive depth-first, checking a folder's own files before descending into its
        /// subfolders.
        /// </summary>
        private void CheckExistingFilesOnUSB(string drivePath)
        {
            try
            {
                // Each folder is listed on its own, so one that cannot be read is reported below
                // and skipped, and the rest of the drive is still scanned.
                foreach (string filePath in Directory.GetFiles(drivePath, "*.*", SearchOption.TopDirectoryOnly))
                {
                    CheckFileForThreats(filePath);
                }
                foreach (string subDirectory in Directory.GetDirectories(drivePath))
                {
                    CheckExistingFilesOnUSB(subDirectory);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка проверки файлов на USB: {ex.Message}");
            }
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            CheckFileForThreats(e.FullPath);
        }

        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            CheckFileForThreats(e.FullPath);
        }

        /// <summary>
        /// Watchers also report folder events and files already deleted again; File.Exists leaves
        /// both out.
        /// </summary>
        private void CheckFileForThreats(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string malwareType = GetMalwareTypeByDefinition(filePath);

                    if (!string.IsNullOrEmpty(malwareType))
                    {
                        // The hit is logged before the message, so the log entry exists even while
                        // the box is still open.
                        RecordThreat(filePath, malwareType);
                        HandleThreat(filePath, malwareType);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка проверки файла {filePath}: {ex.Message}");
            }
        }

        private void HandleThreat(string filePath, string malwareType)
        {
            // Invoke waits for the delegate and MessageBox.Show waits for the user, so the watcher
            // or scan thread that found the threat stays blocked until the box is closed.
            this.Invoke((MethodInvoker)delegate {
                MessageBox.Show($"Обнаружена угроза {malwareType} в файле {filePath}");
            });
        }

        private void LoadVirusDefinitions()
        {
            // Only these four sections can be filled; lines naming any other section are dropped.
            virusDefinitions = new Dictionary<string, Dictionary<string, string>>
            {
                { "file", new Dictionary<string, string>() },
                { "path", new Dictionary<string, string>() },
                { "hash", new Dictionary<string, string>() },
                { "exists", new Dictionary<string, string>() }
            };

            try
            {
                // Read as plain text lines from the working directory; with no such file every
                // section stays empty and nothing is ever matched.
                if (File.Exists("Database.dll"))
                {
                    foreach (var line in File.ReadAllLines("Database.dll"))
                    {
                        // Lines look like "hash = 3fa9 = Trojan", which splits into three parts; a
                        // value that itself contains " = " gives four parts and the line is
                        // skipped.
                        var parts = line.Split(new[] { " = " }, StringSplitOptions.None);
                        if (parts.Length == 3)
                        {
                            var sectionName = parts[0].Trim().ToLower();
                            // Section and key are lowercased here, and lookups lowercase their
                            // input the same way, so matching ignores case; the value keeps its
                            // case for display.
                            var key = parts[1].Trim().ToLower();
                            var value = parts[2].Trim();

                            if (virusDefinitions.ContainsKey(sectionName))
                            {
                                // A key repeated within a section replaces the earlier value,
                                // and loading goes on.
                                virusDefinitions[sectionName][key] = value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error leaves the table with whatever lines were loaded so far, and
                // monitoring still starts.
                MessageBox.Show($"Ошибка загрузки базы данных угроз: {ex.Message}");
            }
        }

        private string GetMalwareTypeByDefinition(string filePath)
        {
            // Checks run from cheapest to costliest and the first match wins. Any exception, such
            // as a file still locked by its writer, returns an empty string, so the file counts as
            // clean until a change to it is checked again.
            try
            {
                // Проверяем полный путь
                if (virusDefinitions["path"].ContainsKey(filePath.ToLower()))
                    return virusDefinitions["path"][filePath.ToLower()];

                // Проверяем имя файла
                var fileName = Path.GetFileName(filePath).ToLower();
                // Matches the bare name in any folder, so "setup.exe" flags that name everywhere.
                if (virusDefinitions["file"].ContainsKey(fileName))
                    return virusDefinitions["file"][fileName];

                // Проверяем хэш файла
                using (var sha256 = SHA256.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    // BitConverter gives pairs such as "3F-A9"; removing the dashes and
                    // lowercasing yields the 64-character form the hash keys must use.
                    var hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLower();
                    if (virusDefinitions["hash"].ContainsKey(hash))
                        return virusDefinitions["hash"][hash];
                }

                // Проверяем содержимое файла
                if (virusDefinitions["exists"].Any())
                {
                    // The whole file is read into memory with the default text encoding and
                    // lowercased, so content patterns also match regardless of case.
                    var fileContent = File.ReadAllText(filePath).ToLower();
                    foreach (var pattern in virusDefinitions["exists"])
                    {
                        // Dictionary order decides which of several matching patterns wins, and
                        // any pattern that is a substring of the content counts.
                        if (fileContent.Contains(pattern.Key))
                            return pattern.Value;
                    }
                }

                // Для разделенного формата exists="VirusName"
                if (virusDefinitions.ContainsKey("exists=") && virusDefinitions["exists="].Any())
                {
                    var fileContent = File.ReadAllText(filePath).ToLower();
                    foreach (var pattern in virusDefinitions["exists="])
                    {
                        if (fileContent.Contains(pattern.Key))
                            return pattern.Value;
                    }
                }

                // No match is reported as an empty string, which CheckFileForThreats treats as
                // clean.
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Watcher threads and a drive scan may find threats at once; recording one at a time
        // keeps an append from failing on the log while another call reads it.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RecordThreat(string filePath, string malwareType)
        {
            try
            {
                // Each record is "date|path|type" ending in a bare line feed; the path is the
                // second field, which the duplicate check below reads.
                var threatRecord = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss}|{filePath}|{malwareType}\n";
                bool alreadyExists = false;

                if (File.Exists("Quarantine.ini"))
                {
                    foreach (var line in File.ReadLines("Quarantine.ini"))
                    {
                        var parts = line.Split('|');
                        // Duplicates are found by exact, case-sensitive path, so one file is
                        // logged once however often it is flagged, but the same path in other
                        // letter case is logged again.
                        if (parts.Length >= 2 && parts[1] == filePath)
                        {
                            alreadyExists = true;
                            break;
                        }
                    }
                }

                if (!alreadyExists)
                {
                    // AppendAllText creates the log file on the first hit.
                    File.AppendAllText("Quarantine.ini", threatRecord);
                }
            }
            catch
            {
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Disposing the watchers stops further file events from arriving while the form
            // closes.
            foreach (var watcher in directoryWatchers)
            {
                watcher.Dispose();
            }

            if (usbWatcher != null)
            {
                // Stop ends the WMI subscription before the watcher is released.
                usbWatcher.Stop();
                usbWatcher.Dispose();
            }

            base.OnFormClosing(e);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Load runs as the form is first shown, so hiding here keeps the main form hidden once
            // the message loop starts.
            Hide();
        }
    }
}
