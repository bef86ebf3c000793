/*
 * Tests RealTimeDecibel.exe by running it under mono as its own process and reading only the
 * Quarantine.ini it writes in its working folder. Each test makes temporary folders and a
 * Database.dll of rules. Start launches the program and waits until it records a probe file. The
 * test then changes files or mounts a folder, and WaitForLine polls Quarantine.ini for the
 * expected lines. Each started program is killed in a finally block, so a failed assertion does
 * not leave it running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RealTimeDecibel.Tests
{
    public class MonitoringTests
    {
        private static string NewFolder()
        {
            // A random name gives each call a fresh empty folder, so tests and concurrent programs
            // share no files.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        private static string Quarantine(string work)
        {
            // An IOException, such as the file not existing yet, reads as empty text, so polling
            // just tries again.
            try
            {
                return File.ReadAllText(Path.Combine(work, "Quarantine.ini"));
            }
            catch (IOException)
            {
                return "";
            }
        }

        // Waits up to 30 seconds for a "date time|path|type" line, calling retry between looks.
        private static bool WaitForLine(string work, string path, string type, Action retry = null)
        {
            // Path and type are escaped so dots match literally; Multiline lets ^ and $ anchor
            // each line of the file.
            var line = new Regex(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d\|" + Regex.Escape(path + "|" + type) + "$", RegexOptions.Multiline);
            for (int i = 0; i < 60; i++)
            {
                if (line.IsMatch(Quarantine(work)))
                {
                    return true;
                }
                // Retry runs after every failed look, before the pause.
                retry?.Invoke();
                Thread.Sleep(500);
            }
            return false;
        }

        // Starts RealTimeDecibel.exe under mono without root's rights to pass file modes, then
        // writes HOME/Downloads/bad.exe (listed in the work folder's Database.dll as Trojan.File)
        // again until its line shows the watchers run.
        private static Process Start(string work, string home)
        {
            // The program loses these capabilities even when the tests run as root, so file mode
            // bits bind it, and the chmod 000 folder below is really unreadable to it.
            string rights = "-dac_override,-dac_read_search";
            // The working folder is where the tests put Database.dll and read Quarantine.ini.
            var info = new ProcessStartInfo("setpriv", $"--inh-caps={rights} --bounding-set={rights} mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RealTimeDecibel.exe"))
            {
                WorkingDirectory = work,
                UseShellExecute = false
            };
            info.EnvironmentVariables["HOME"] = home;
            string probe = Path.Combine(home, "Downloads", "bad.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(probe));
            var program = Process.Start(info);
            // Deleting and rewriting the probe every 500 ms makes a new creation event each time,
            // until one arrives after the program's watchers are running.
            if (!WaitForLine(work, probe, "Trojan.File", () => { File.Delete(probe); File.WriteAllText(probe, ""); }))
            {
                // Assert.Fail throws, so the program is killed first.
                program.Kill();
                Assert.Fail("the program did not record " + probe);
            }
            return program;
        }

        private static void Run(string command, string arguments)
        {
            using (var process = Process.Start(command, arguments))
            {
                process.WaitForExit();
                // A failed chmod, mount or umount fails the test here.
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void RecordsEachKindOfThreatAndNoCleanFile()
        {
            string work = NewFolder(), home = NewFolder(), stage = NewFolder();
            string hashed = "hashed content";
            // BitConverter gives "AB-CD-…", so dashes are removed and letters lowered to match the
            // database's hex form.
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(hashed))).Replace("-", "").ToLower();
            string listedPath = Path.Combine(home, "Listed.txt");
            // renamed.exe is listed twice, and the test expects the later name; "Evil Marker"
            // differs in case from the file text below.
            File.WriteAllLines(Path.Combine(work, "Database.dll"), new[]
            {
                "file=split.exe=Not.Three",
                "virus = unknown.exe = Unknown.Section",
                "file = renamed.exe = Trojan.First",
                "file = renamed.exe = Trojan.Renamed",
                "file = bad.exe = Trojan.File",
                "path = " + listedPath + " = Trojan.Path",
                "hash = " + hash + " = Trojan.Hash",
                "exists = Evil Marker = Trojan.Exists"
            });
            using (var program = Start(work, home))
            {
                try
                {
                    // Created is checked while this file is still empty; its content comes later.
                    using (var writer = File.CreateText(Path.Combine(home, "hashed.bin")))
                    {
                        // The Trojan.Hash line can only come from a later change event.
                        Thread.Sleep(1000);
                        writer.Write(hashed);
                    }
                    File.WriteAllText(Path.Combine(home, "clean.txt"), "clean");
                    File.WriteAllText(listedPath, "");
                    File.WriteAllText(Path.Combine(stage, "marked.txt"), "has an EVIL MARKER inside");
                    // marked.txt is written outside home and moved in, so it appears in home by a
                    // move, not by creation.
                    File.Move(Path.Combine(stage, "marked.txt"), Path.Combine(home, "marked.txt"));
                    File.WriteAllText(Path.Combine(home, "clean.tmp"), "clean");
                    // renamed.exe's content is clean, so only its new name can match.
                    File.Move(Path.Combine(home, "clean.tmp"), Path.Combine(home, "renamed.exe"));

                    Assert.True(WaitForLine(work, listedPath, "Trojan.Path"));
                    Assert.True(WaitForLine(work, Path.Combine(home, "hashed.bin"), "Trojan.Hash"));
                    Assert.True(WaitForLine(work, Path.Combine(home, "marked.txt"), "Trojan.Exists"));
                    Assert.True(WaitForLine(work, Path.Combine(home, "renamed.exe"), "Trojan.Renamed"));
                    // "/clean." covers both clean.txt and clean.tmp.
                    Assert.DoesNotContain("/clean.", Quarantine(work));
                }
                finally
                {
                    // Disposing the Process object does not end the program; Kill does.
                    program.Kill();
                }
            }
        }

        [Fact]
        public void ScansAndWatchesAnAttachedVolumeOnlyWithUsbOn()
        {
            string usbOn = NewFolder(), usbOff = NewFolder(), volume = NewFolder(), mountPoint = NewFolder();
            Directory.CreateDirectory(Path.Combine(usbOn, "Settings", "Usb"));
            // Only usbOn has Settings/Usb/On; both folders get the same database.
            File.WriteAllText(Path.Combine(usbOn, "Settings", "Usb", "On"), "");
            File.WriteAllText(Path.Combine(usbOn, "Database.dll"), "file = bad.exe = Trojan.File\n");
            File.Copy(Path.Combine(usbOn, "Database.dll"), Path.Combine(usbOff, "Database.dll"));
            Directory.CreateDirectory(Path.Combine(volume, "sub"));
            File.WriteAllText(Path.Combine(volume, "sub", "bad.exe"), "");
            Directory.CreateDirectory(Path.Combine(volume, "locked"));
            Run("chmod", "000 " + Path.Combine(volume, "locked"));
            // Both programs run at once, each with its own work folder and home.
            using (var withUsb = Start(usbOn, NewFolder()))
            using (var withoutUsb = Start(usbOff, NewFolder()))
            {
                try
                {
                    // The bind mount adds a new root that the ManagementEventWatcher's
                    // once-a-second drive listing reports as arrived.
                    Run("mount", "--bind " + volume + " " + mountPoint);
                    // A file already on the volume must be found by a scan, past the unreadable
                    // locked folder.
                    Assert.True(WaitForLine(usbOn, Path.Combine(mountPoint, "sub", "bad.exe"), "Trojan.File"));
                    // A file written after the attach tests watching, not scanning.
                    File.WriteAllText(Path.Combine(mountPoint, "bad.exe"), "");
                    Assert.True(WaitForLine(usbOn, Path.Combine(mountPoint, "bad.exe"), "Trojan.File"));
                    // This runs only after usbOn recorded both files, so usbOff had the same time.
                    Assert.DoesNotContain(mountPoint, Quarantine(usbOff));
                }
                finally
                {
                    Run("umount", mountPoint);
                    withUsb.Kill();
                    withoutUsb.Kill();
                }
            }
        }
    }
}
