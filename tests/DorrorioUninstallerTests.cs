/*
 * Runs the uninstaller executable under mono in a throwaway home folder, and also calls its
 * removal method directly through reflection. The constructor lays out an install folder and a
 * data folder holding a settings file, and Dispose deletes the whole scratch home afterwards. Run
 * launches mono with HOME and TMPDIR pointed at that home, the XDG variables and DISPLAY removed
 * and libkernel32.so preloaded. It then checks the exit code and returns standard error, which the
 * tests search for "restart:" lines. Helpers start processes named Dorrorio, toggle the immutable
 * flag with chattr and quote paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Each test gets a scratch home, so every folder the uninstaller derives from HOME, TMPDIR and
/// the working folder lands inside it (see README.md).
/// </summary>
public sealed class DorrorioUninstallerTests : IDisposable
{
    /// <summary>
    /// The uninstaller and libkernel32.so are expected next to the test binary.
    /// </summary>
    private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Uninstaller = Path.Combine(Output, "DorrorioUninstaller.exe");

    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own GUID-named folder, written as
    /// 32 hex digits without dashes.
    /// </summary>
    private readonly string home = Path.Combine(
        Path.GetTempPath(),
        "Dorrorio-Tests-" + Guid.NewGuid().ToString("N")
    );
    private readonly string installRoot;
    private readonly string dataRoot;

    public DorrorioUninstallerTests()
    {
        // These mirror the default XDG locations under HOME, which the uninstaller has to fall
        // back to because Run removes the XDG variables.
        installRoot = Path.Combine(home, ".local", "share", "Programs", "Dorrorio");
        dataRoot = Path.Combine(home, ".config", "Dorrorio");
        Directory.CreateDirectory(installRoot);
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(Path.Combine(dataRoot, "settings.json"), "{}");
    }

    public void Dispose()
    {
        // The recursive delete fails on an immutable file, so tests clear chattr flags in their
        // finally blocks.
        Directory.Delete(home, true);
    }

    [Fact]
    public void SelfTestPasses()
    {
        Run(Quote(Uninstaller) + " --self-test", 0);
    }

    [Fact]
    public void QuietUninstallRemovesTheInstallationButNotItsSibling()
    {
        // Mono keeps its registry as folders under ~/.mono, so uninstall keys appear here as
        // files.
        string uninstallKeys = Path.Combine(
            home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall"
        );
        string[] leftovers =
        {
            Path.Combine(home, "Desktop", "Dorrorio.lnk"),
            Path.Combine(home, ".config", "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar", "Dorrorio.lnk"),
            Path.Combine(uninstallKeys, "dorrorio", "values.xml"),
            Path.Combine(uninstallKeys, "{6b8b5a99-eaa1-4db3-b76b-bc23a1ede22a}_is1", "values.xml"),
            Path.Combine(installRoot, "versions", "app.dll")
        };
        foreach (string file in leftovers)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<values/>");
        }
        string installedUninstaller = Path.Combine(installRoot, "DorrorioUninstaller.exe");
        // The copy makes the uninstaller run from inside the folder it removes. The expected
        // "restart:" line names a path under home, since TMPDIR points there.
        File.Copy(Uninstaller, installedUninstaller);
        Process inside = StartProgramNamedDorrorio(installRoot);
        // The sibling's folder path only begins with installRoot's path and ends in "2". The
        // program name is the same, yet it must survive.
        Process sibling = StartProgramNamedDorrorio(installRoot + "2");
        try
        {
            // The worker inherits the standard error, so this returns once the worker has ended.
            string queued = Run(Quote(installedUninstaller) + " --quiet", 0);

            Assert.Contains("restart: " + Path.Combine(home, "Dorrorio-Uninstall-"), queued);
            Assert.False(Directory.Exists(installRoot));
            Assert.False(Directory.Exists(dataRoot));
            foreach (string file in leftovers)
            {
                Assert.False(File.Exists(file), file);
            }
            Assert.True(inside.HasExited);
            Assert.False(sibling.HasExited);
        }
        finally
        {
            // Leftover processes are killed so they do not keep sleeping for the full 60 seconds.
            foreach (Process process in new[] { inside, sibling })
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
        }
    }

    [Fact]
    public void WorkerQueuesWhatItCannotDeleteForTheRestart()
    {
        string locked = Path.Combine(installRoot, "locked.dll");
        File.WriteAllText(locked, "locked");
        // The immutable flag makes deleting the file fail.
        Chattr("+i", locked);
        // This calls the worker directly with the install folder, the data folder and a process
        // id. int.MaxValue passes the check that the id is positive.
        string worker = Quote(Uninstaller) + " --remove " + Quote(installRoot) + " " + Quote(dataRoot) + " "
            + int.MaxValue + " --quiet";
        try
        {
            string queued = Run(worker, 0);

            Assert.False(Directory.Exists(dataRoot));
            // Both the file and its folder, which cannot be emptied, are reported, each on its own
            // line.
            Assert.Contains("restart: " + locked + "\n", queued);
            Assert.Contains("restart: " + installRoot + "\n", queued);

            // Without administrator rights nothing can be queued, so the worker ends in the error
            // dialog, which fails without a display.
            Environment.SetEnvironmentVariable("MOVEFILEEX_ACCESS_DENIED", "1");
            // Run reads the environment after this call, so the child inherits the variable.
            Run(worker, 1);
        }
        finally
        {
            // These are reset so later tests start clean, and removing the flag lets Dispose
            // delete the home.
            Environment.SetEnvironmentVariable("MOVEFILEEX_ACCESS_DENIED", null);
            Chattr("-i", locked);
        }
    }

    [Fact]
    public void WorkerRefusesUnexpectedFoldersAndInvalidProcessIds()
    {
        // The assembly is loaded into this process so the private static method can be called with
        // the folders, the process id text and a bool.
        MethodInfo remove = Assembly
            .LoadFrom(Uninstaller)
            .GetType("DorrorioUninstaller")
            .GetMethod("RemoveInstalledApplication", BindingFlags.NonPublic | BindingFlags.Static);
        string stranger = Path.Combine(home, "Stranger");
        string[] kept = { Path.Combine(stranger, "file.txt"), Path.Combine(installRoot, "app.dll") };
        foreach (string file in kept)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "keep");
        }
        const string untrustedFolders = "Die zu entfernenden Ordner sind nicht vertrauenswürdig.";
        const string invalidProcess = "Der Deinstallationsprozess ist ungültig.";
        // Each row holds the install folder, the data folder, the process id text and the expected
        // message. The last three rows give non-numeric, zero and negative ids.
        string[][] refused =
        {
            new[] { stranger, dataRoot, "1", untrustedFolders },
            new[] { installRoot, stranger, "1", untrustedFolders },
            new[] { installRoot, dataRoot, "abc", invalidProcess },
            new[] { installRoot, dataRoot, "0", invalidProcess },
            new[] { installRoot, dataRoot, "-1", invalidProcess }
        };
        // In this process the expected folders follow the XDG variables into the scratch home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        try
        {
            foreach (string[] call in refused)
            {
                // Reflection wraps the thrown exception, so the message is read from
                // InnerException.
                TargetInvocationException error = Assert.Throws<TargetInvocationException>(
                    () => remove.Invoke(null, new object[] { call[0], call[1], call[2], true })
                );
                Assert.Equal(call[3], Assert.IsType<InvalidOperationException>(error.InnerException).Message);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }
        // No refused call may delete anything.
        Assert.True(File.Exists(Path.Combine(dataRoot, "settings.json")));
        Assert.All(kept, file => Assert.True(File.Exists(file), file));
    }

    /// <summary>
    /// Runs mono with the arguments as a user would, in the scratch home with the kernel32 stand-in
    /// and no display, and returns its standard error.
    /// </summary>
    private string Run(string arguments, int expectedExitCode)
    {
        // UseShellExecute must be false both to redirect standard error and to change environment
        // variables.
        ProcessStartInfo info = new ProcessStartInfo("mono", arguments)
        {
            WorkingDirectory = home,
            UseShellExecute = false,
            RedirectStandardError = true
        };
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables["TMPDIR"] = home;
        info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Output, "libkernel32.so");
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        // Without DISPLAY, dialogs fail instead of waiting for a user.
        info.EnvironmentVariables.Remove("DISPLAY");
        using (Process process = Process.Start(info))
        {
            // Reading starts before waiting, so the child cannot block on a full pipe. The read
            // ends only once every holder of the pipe closes it, including an inheriting worker.
            Task<string> error = process.StandardError.ReadToEndAsync();
            Assert.True(error.Wait(60000), "The uninstaller did not end within a minute.");
            // WaitForExit makes ExitCode available after the stream has closed.
            process.WaitForExit();
            Assert.Equal(expectedExitCode, process.ExitCode);
            return error.Result;
        }
    }

    private static Process StartProgramNamedDorrorio(string folder)
    {
        string program = Path.Combine(folder, "Dorrorio");
        Directory.CreateDirectory(folder);
        // A copy of sleep named Dorrorio gives the process that name.
        File.Copy("/bin/sleep", program);
        Process process = Process.Start(program, "60");
        // The process is looked up by name, which it has only once it runs the copied program.
        Thread.Sleep(500);
        return process;
    }

    private static void Chattr(string change, string file)
    {
        // A nonzero chattr exit fails the test instead of leaving the flag unknown.
        using (Process process = Process.Start("chattr", change + " " + Quote(file)))
        {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    private static string Quote(string value)
    {
        // Double quotes keep paths with spaces as one argument.
        return "\"" + value + "\"";
    }
}
