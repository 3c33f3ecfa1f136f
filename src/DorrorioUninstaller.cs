/*
 * Uninstalls the app in two phases. Started from the install folder, it confirms with the user,
 * closes running app processes and copies its own executable to a randomly named temp file. It
 * then starts that copy with --remove and its own process id, and exits so the install folder no
 * longer holds a running executable. The copy waits for that parent, closes processes again, and
 * removes the shortcuts, the per-user uninstall registry keys, the data folder and the install
 * folder; anything still locked is queued for deletion at the next Windows start. Both phases
 * refuse to act unless the folders equal fixed per-user locations, and --self-test checks the path
 * helpers and tree deletion in a temp fixture.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class DorrorioUninstaller
{
    /// <summary>
    /// Flag for MoveFileEx that, with a null target name, registers the path for deletion at the
    /// next system start instead of acting now.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 4;
    /// <summary>
    /// Removed under HKEY_CURRENT_USER in the worker phase together with the next key; a missing
    /// key raises no error because throwOnMissingSubKey is false.
    /// </summary>
    private const string UninstallRegistryKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dorrorio";
    private const string LegacyUninstallRegistryKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6B8B5A99-EAA1-4DB3-B76B-BC23A1EDE22A}_is1";

    /// <summary>
    /// Returns false on failure; ScheduleTreeDeletion collects these results, while the call for
    /// the worker's own file ignores it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(
        string existingFileName,
        string newFileName,
        int flags
    );

    /// <summary>
    /// Exit code 0 means success or a declined confirmation, 1 means an error was shown; the
    /// self-test has its own codes.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunSelfTest();
            }
            // Worker mode needs the install root, data root and parent process id in positions 1
            // to 3; --quiet may follow anywhere after them.
            if (args.Length >= 4 && string.Equals(args[0], "--remove", StringComparison.OrdinalIgnoreCase))
            {
                return RemoveInstalledApplication(
                    args[1],
                    args[2],
                    args[3],
                    args.Any(value => value == "--quiet")
                );
            }

            bool quiet = args.Any(
                value => string.Equals(value, "--quiet", StringComparison.OrdinalIgnoreCase)
            );
            // Trimming the trailing separator from BaseDirectory matters for the command line
            // built below, where a backslash right before a closing quote would escape that quote.
            string installRoot = Path.GetFullPath(
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)
            );
            string expectedInstallRoot = ExpectedInstallRoot();
            string dataRoot = ExpectedDataRoot();

            // Running from any other folder ends in the error dialog, so only the copy inside the
            // expected install folder can start a removal.
            if (!SamePath(installRoot, expectedInstallRoot))
            {
                throw new InvalidOperationException(
                    "Der Installationsordner ist nicht vertrauenswürdig."
                );
            }

            if (!quiet)
            {
                // No is the default button, so pressing Enter cancels; any answer other than Yes
                // returns 0 without changing anything.
                DialogResult result = MessageBox.Show(
                    "Dorrorio wirklich deinstallieren?\n\n"
                        + "Die Anwendung und ihre lokalen Anmeldedaten werden entfernt. "
                        + "Deine Mediendateien auf lokalen Laufwerken und Netzlaufwerken bleiben unverändert.",
                    "Dorrorio deinstallieren",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2
                );
                if (result != DialogResult.Yes)
                {
                    return 0;
                }
            }

            CloseDorrorioProcesses(installRoot);
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own worker
            // file outside the install folder.
            string worker = Path.Combine(
                Path.GetTempPath(),
                "Dorrorio-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe"
            );
            File.Copy(Assembly.GetExecutingAssembly().Location, worker, true);

            ProcessStartInfo workerInfo = new ProcessStartInfo
            {
                FileName = worker,
                Arguments = "--remove "
                    + Quote(installRoot)
                    + " "
                    + Quote(dataRoot)
                    + " "
                    + Process.GetCurrentProcess().Id
                    + (quiet ? " --quiet" : ""),
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = false,
                CreateNoWindow = quiet
            };
            // Start does not wait for the worker; returning at once lets the worker's wait on this
            // process id end quickly.
            Process.Start(workerInfo);
            return 0;
        }
        catch (Exception error)
        {
            // Shown even in quiet mode, and also for exceptions thrown by the worker phase,
            // because RemoveInstalledApplication runs inside this try.
            MessageBox.Show(
                "Dorrorio konnte nicht vollständig deinstalliert werden.\n\n" + error.Message,
                "Dorrorio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            return 1;
        }
    }

    /// <summary>
    /// Runs in the temp copy. It validates both paths again because they arrive as plain
    /// command-line text.
    /// </summary>
    private static int RemoveInstalledApplication(
        string installRootArgument,
        string dataRootArgument,
        string parentProcessArgument,
        bool quiet
    )
    {
        string installRoot = Path.GetFullPath(installRootArgument);
        string dataRoot = Path.GetFullPath(dataRootArgument);
        if (
            !SamePath(installRoot, ExpectedInstallRoot())
            || !SamePath(dataRoot, ExpectedDataRoot())
        )
        {
            throw new InvalidOperationException(
                "Die zu entfernenden Ordner sind nicht vertrauenswürdig."
            );
        }

        // A non-numeric or non-positive id throws before anything is deleted.
        int parentProcessId;
        if (
            !int.TryParse(parentProcessArgument, out parentProcessId)
            || parentProcessId <= 0
        )
        {
            throw new InvalidOperationException("Der Deinstallationsprozess ist ungültig.");
        }
        try
        {
            // Waits at most 10 seconds and then continues even if the parent is still running;
            // GetProcessById throws for an id that no longer exists, which the catch absorbs.
            Process.GetProcessById(parentProcessId).WaitForExit(10000);
        }
        catch
        {
            // The process may already have finished after the caller stopped it.
        }
        // Repeated here because app processes may still be running, or have started again, after
        // the first phase closed them.
        CloseDorrorioProcesses(installRoot);
        RemoveShortcuts();

        // The catch also swallows errors other than a missing key, so registry failures never stop
        // the file removal.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryKey, false); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(LegacyUninstallRegistryKey, false); } catch { }

        // The data folder is removed first; each call may block for about five seconds if the
        // folder stays locked.
        bool dataRemoved = DeleteTreeWithRetries(dataRoot);
        bool installRemoved = DeleteTreeWithRetries(installRoot);
        bool rebootRequired = false;
        // Starts true so that it stays true when nothing needs queuing.
        bool scheduled = true;
        // Whatever could not be removed now is queued for deletion at the next Windows start, and
        // the final message says so; when it cannot be queued, the run ends in the error dialog.
        if (!dataRemoved && Directory.Exists(dataRoot))
        {
            scheduled = ScheduleTreeDeletion(dataRoot);
            rebootRequired = true;
        }
        if (!installRemoved && Directory.Exists(installRoot))
        {
            // ScheduleTreeDeletion is called before the && so it still runs when the data folder's
            // scheduling already failed.
            scheduled = ScheduleTreeDeletion(installRoot) && scheduled;
            rebootRequired = true;
        }

        // The running worker is outside installRoot, so Windows removes it after the next reboot.
        MoveFileEx(
            Assembly.GetExecutingAssembly().Location,
            null,
            MoveFileDelayUntilReboot
        );
        // The worker's own file is registered above before this throw, so it is queued even when
        // the run fails; that result does not affect scheduled.
        if (!scheduled)
        {
            throw new InvalidOperationException(
                "Die letzten gesperrten Dateien konnten nicht entfernt werden."
            );
        }

        // Quiet mode suppresses only this success message.
        if (!quiet)
        {
            MessageBox.Show(
                rebootRequired
                    ? "Dorrorio wurde deinstalliert. Die letzten gesperrten Dateien werden beim nächsten Windows-Neustart entfernt."
                    : "Dorrorio wurde vollständig deinstalliert.",
                "Dorrorio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }
        return 0;
    }

    /// <summary>
    /// Per-user install location under local application data; GetFullPath normalizes it for
    /// SamePath.
    /// </summary>
    private static string ExpectedInstallRoot()
    {
        return Path.GetFullPath(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "Dorrorio"
            )
        );
    }

    /// <summary>
    /// Exit codes: 0 pass, 2 a path helper gave a wrong answer, 3 the fixture was not deleted, 4 an
    /// exception occurred.
    /// </summary>
    private static int RunSelfTest()
    {
        string fixture = Path.Combine(
            Path.GetTempPath(),
            "Dorrorio-Uninstaller-SelfTest-" + Guid.NewGuid().ToString("N")
        );
        string nested = Path.Combine(fixture, "versions", "test");
        try
        {
            Directory.CreateDirectory(nested);
            File.WriteAllText(Path.Combine(nested, "Dorrorio.exe"), "test");
            // A file two levels down must count as inside the fixture, and the fixture must not
            // equal its nested folder.
            if (
                !IsInside(Path.Combine(nested, "Dorrorio.exe"), fixture)
                || SamePath(fixture, nested)
            )
            {
                return 2;
            }
            // Passes only if deletion reports success and the folder is really gone.
            return DeleteTreeWithRetries(fixture) && !Directory.Exists(fixture) ? 0 : 3;
        }
        catch
        {
            return 4;
        }
        finally
        {
            // Cleans up whatever the outcome, ignoring errors, so a failed test leaves no fixture
            // behind when possible.
            try
            {
                if (Directory.Exists(fixture))
                {
                    Directory.Delete(fixture, true);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Roaming application data folder, removed together with the install folder.
    /// </summary>
    private static string ExpectedDataRoot()
    {
        return Path.GetFullPath(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Dorrorio"
            )
        );
    }

    private static void CloseDorrorioProcesses(string installRoot)
    {
        // Names without ".exe", as GetProcessesByName expects.
        string[] names = { "Dorrorio", "Dorrorio-Launcher", "pythonw" };
        foreach (string name in names)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    // The uninstaller itself may be named Dorrorio and must not kill itself.
                    if (process.Id == Process.GetCurrentProcess().Id)
                    {
                        continue;
                    }

                    // Processes are matched by name only, so the executable path decides which
                    // ones to close; a pythonw or Dorrorio process running from elsewhere is left
                    // alone.
                    string path = process.MainModule.FileName;
                    if (!IsInside(path, installRoot))
                    {
                        continue;
                    }

                    // CloseMainWindow returns false for a process without a main window, so such
                    // processes are killed at once; the others get 2.5 seconds to exit before
                    // being killed and waited on for up to 5 seconds.
                    if (!process.CloseMainWindow() || !process.WaitForExit(2500))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch
                {
                    // Access to another user's process or an already closed process
                    // is not a reason to abort uninstalling our own files.
                }
                finally
                {
                    // Runs for every process, including those skipped by continue, because
                    // continue inside the try still passes through finally.
                    process.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Removes shortcuts from the Start menu, a Start menu subfolder, the desktop, the startup
    /// folder and the pinned taskbar folder; missing or locked files are skipped.
    /// </summary>
    private static void RemoveShortcuts()
    {
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        DeleteFile(Path.Combine(programs, "Dorrorio.lnk"));
        DeleteFile(Path.Combine(programs, "Dorrorio starten.lnk"));
        DeleteTreeWithRetries(Path.Combine(programs, "Dorrorio"));
        DeleteFile(Path.Combine(desktop, "Dorrorio.lnk"));
        DeleteFile(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                "Dorrorio.lnk"
            )
        );
        DeleteFile(
            Path.Combine(
                appData,
                "Microsoft",
                "Internet Explorer",
                "Quick Launch",
                "User Pinned",
                "TaskBar",
                "Dorrorio.lnk"
            )
        );
    }

    /// <summary>
    /// A missing folder counts as removed. Otherwise it makes up to 20 attempts 250 ms apart, about
    /// five seconds in all; the final check also accepts a folder that vanished on its own.
    /// </summary>
    private static bool DeleteTreeWithRetries(string path)
    {
        if (!Directory.Exists(path))
        {
            return true;
        }
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                Directory.Delete(path, true);
                return true;
            }
            catch
            {
                Thread.Sleep(250);
            }
        }
        return !Directory.Exists(path);
    }

    /// <summary>
    /// Returns false when any path could not be queued, e.g. because queuing for the next reboot
    /// needs administrator rights.
    /// </summary>
    private static bool ScheduleTreeDeletion(string root)
    {
        // Each result is ANDed after the call, so every path is still registered after one
        // registration fails.
        bool scheduled = true;
        try
        {
            // Files come first, then directories sorted by descending path length so each child
            // comes before its parent (root\a\b before root\a), and the root comes last.
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                scheduled = MoveFileEx(file, null, MoveFileDelayUntilReboot) && scheduled;
            }
            foreach (string directory in Directory
                .GetDirectories(root, "*", SearchOption.AllDirectories)
                .OrderByDescending(value => value.Length))
            {
                scheduled = MoveFileEx(directory, null, MoveFileDelayUntilReboot) && scheduled;
            }
            return MoveFileEx(root, null, MoveFileDelayUntilReboot) && scheduled;
        }
        catch
        {
            // Errors while listing the tree, such as denied access, count as failure and make the
            // worker throw.
            return false;
        }
    }

    /// <summary>
    /// Missing files and deletion errors are both ignored, so a single stubborn shortcut cannot
    /// stop the uninstall.
    /// </summary>
    private static void DeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The root itself is not inside itself: "C:\X\Dorrorio" is shorter than "C:\X\Dorrorio\" and
    /// fails StartsWith. Comparison ignores case, as Windows paths do.
    /// </summary>
    private static bool IsInside(string candidate, string root)
    {
        // The trailing separator keeps a sibling such as "Dorrorio2" from counting as inside
        // "Dorrorio".
        string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string normalizedCandidate = Path.GetFullPath(candidate);
        return normalizedCandidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trailing separators are trimmed, so "C:\A\" equals "C:\A", and the comparison ignores case.
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        string normalizedLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar);
        string normalizedRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(
            normalizedLeft,
            normalizedRight,
            StringComparison.OrdinalIgnoreCase
        );
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes with a backslash so each path
    /// stays one argument.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}
