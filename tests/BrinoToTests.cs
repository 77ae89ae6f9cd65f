/*
 * These tests run BrinoTo.exe under mono as a child process and check its exit code and the log
 * and status files it writes. BrinoToRun locates the built exe from the test output folder and
 * gives each test a fresh temp folder for its inputs and outputs. Rizom runs rizom mode against
 * the stub RizomUV, with the status and log files inside that folder. Run blocks until the process
 * ends or kills it after 150 seconds, so each test sees the finished files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The runs that wait out BrinoTo's 60-second window wait stand in classes of their own, so that they run in parallel.
[assembly: CollectionBehavior(MaxParallelThreads = 4)]

public sealed class RizomLaunchTests
{
    [Fact]
    public void TaskThatWritesTheMarkerIsReportedLoaded()
    {
        var folder = BrinoToRun.NewFolder();
        // Arguments dropped here, unlike UI Automation, where a PropertyCondition keeps them as
        // its Property and Value.
        var marker = Path.Combine(folder, "loaded.txt");
        var output = Path.Combine(folder, "out.fbx");
        // The Lua script creates the file named by --loaded. The path sits in a [[ ]] long string,
        // so backslashes in it are not read as escapes.
        var script = BrinoToRun.WriteFile(folder, "task.lua",
            "local marker = assert(io.open([[" + marker + "]], \"w\"))\nmarker:write(\"loaded\")\nmarker:close()\n");

        int code = BrinoToRun.Rizom(folder, "--script", script, "--output", output, "--loaded", marker);

        Assert.Equal(0, code);
        var status = File.ReadAllText(Path.Combine(folder, "status.txt"));
        Assert.Contains("state=LOADED", status);
        Assert.Contains("Output=" + output, status);
        Assert.Contains("SUCCESS: RizomUV task input loaded", File.ReadAllText(Path.Combine(folder, "run.log")));
    }
}

public sealed class RizomEarlyExitTests
{
    [Fact]
    public void TaskThatEndsWithoutTheMarkerGives35()
    {
        var folder = BrinoToRun.NewFolder();
        // This script never writes the marker. Exit code 35 and the ERROR state are what BrinoTo
        // gives when the task ends without it.
        var script = BrinoToRun.WriteFile(folder, "task.lua", "local unused = true\n");

        int code = BrinoToRun.Rizom(folder, "--script", script, "--loaded", Path.Combine(folder, "loaded.txt"));

        Assert.Equal(35, code);
        Assert.Contains("state=ERROR", File.ReadAllText(Path.Combine(folder, "status.txt")));
    }
}

public sealed class PdsImportTests
{
    [Fact]
    public void NewPdsIsStartedAndItsWindowWaitEndsWith13()
    {
        var folder = BrinoToRun.NewFolder();
        // A minimal DXF, one LINE and one CIRCLE entity written as alternating group-code and
        // value lines, so the file is neither empty nor missing.
        var dxf = BrinoToRun.WriteFile(folder, "pattern.dxf",
            "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0\n20\n0\n11\n100\n21\n0\n" +
            "0\nCIRCLE\n8\n0\n10\n50\n20\n50\n40\n25\n0\nENDSEC\n0\nEOF\n");
        var log = Path.Combine(folder, "run.log");
        try
        {
            // tempFolder is null, so BrinoTo inherits this process's TMPDIR.
            int code = BrinoToRun.Run(null, "--mode", "pds", "--exe", BrinoToRun.Stub("pds/pds"), "--file", dxf, "--log", log);

            Assert.Equal(13, code);
            Assert.Contains("New PDS instance requested", File.ReadAllText(log));
            Assert.Contains("ERROR 13", File.ReadAllText(log));
        }
        finally
        {
            // The PDS stub BrinoTo started is still running when BrinoTo exits. Its PID is taken
            // from the log's "Initial PID=" line and that process is killed. If the log or the
            // line is absent, nothing is killed.
            var pid = Regex.Match(File.Exists(log) ? File.ReadAllText(log) : "", @"Initial PID=(\d+)");
            if (pid.Success) Process.GetProcessById(int.Parse(pid.Groups[1].Value)).Kill();
        }
    }
}

public sealed class OptionErrorTests
{
    [Fact]
    public void RizomOptionErrorsAreWrittenToTheStatusFile()
    {
        var folder = BrinoToRun.NewFolder();
        var script = BrinoToRun.WriteFile(folder, "task.lua", "local unused = true\n");
        var emptyScript = BrinoToRun.WriteFile(folder, "empty.lua", "");
        var status = Path.Combine(folder, "status.txt");

        // The three runs share one status file, and each assert reads it right after its own run.
        // The caller's --exe follows the stub's in the arguments, yet gives 30, so the later --exe
        // is the one BrinoTo uses.
        Assert.Equal(30, BrinoToRun.Rizom(folder, "--exe", Path.Combine(folder, "missing"), "--script", script));
        Assert.Contains("state=ERROR", File.ReadAllText(status));
        Assert.Contains("message=30:", File.ReadAllText(status));

        Assert.Equal(31, BrinoToRun.Rizom(folder, "--script", emptyScript));
        Assert.Contains("message=31:", File.ReadAllText(status));

        Assert.Equal(34, BrinoToRun.Rizom(folder, "--script", script, "--input", Path.Combine(folder, "missing.obj")));
        Assert.Contains("message=34:", File.ReadAllText(status));
    }

    [Fact]
    public void PdsInputErrorsGive10And11()
    {
        var folder = BrinoToRun.NewFolder();
        var emptyDxf = BrinoToRun.WriteFile(folder, "empty.dxf", "");
        var log = Path.Combine(folder, "run.log");

        // The missing exe with an empty DXF gives 10, not 11, so the exe is checked before the
        // input file. With the stub exe, both an empty and a missing DXF give 11.
        Assert.Equal(10, BrinoToRun.Run(null, "--mode", "pds", "--exe", Path.Combine(folder, "PDS.exe"), "--file", emptyDxf, "--log", log));
        Assert.Contains("ERROR 10", File.ReadAllText(log));
        Assert.Equal(11, BrinoToRun.Run(null, "--mode", "pds", "--exe", BrinoToRun.Stub("pds/pds"), "--file", emptyDxf, "--log", log));
        Assert.Equal(11, BrinoToRun.Run(null, "--mode", "pds", "--exe", BrinoToRun.Stub("pds/pds"), "--file", Path.Combine(folder, "missing.dxf"), "--log", log));
    }

    [Fact]
    public void UnsupportedModeGives2InTheDefaultLogAndAnUnexpectedFailureGives99()
    {
        var folder = BrinoToRun.NewFolder();

        // No --log is given and TMPDIR points at the test folder, so BrinoTo writes its default
        // log to WelveFen/Logs/BrinoTo.log under that folder.
        Assert.Equal(2, BrinoToRun.Run(folder, "--mode", "maya"));
        Assert.Contains("ERROR: unsupported mode: maya", File.ReadAllText(Path.Combine(folder, "WelveFen", "Logs", "BrinoTo.log")));

        var notExecutable = BrinoToRun.WriteFile(folder, "rizomuv", "not a program\n");
        var script = BrinoToRun.WriteFile(folder, "task.lua", "local unused = true\n");
        var log = Path.Combine(folder, "run.log");
        // The "exe" is a plain text file, so launching it fails. That failure surfaces as exit
        // code 99 with a FATAL line, not one of the specific codes.
        Assert.Equal(99, BrinoToRun.Run(null, "--mode", "rizom", "--exe", notExecutable, "--script", script, "--log", log));
        Assert.Contains("FATAL: ", File.ReadAllText(log));
    }
}

internal static class BrinoToRun
{
    // tests/bin/<Configuration>/net10.0 → the repository root, and BrinoTo.exe built in the same configuration.
    private static readonly DirectoryInfo OutputFolder = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    private static readonly string Root = OutputFolder.Parent.Parent.Parent.Parent.FullName;
    /// <summary>
    /// Example: for tests/bin/Release/net10.0, Root is the folder above tests and Exe is
    /// src/native/bin/Release/net48/BrinoTo.exe.
    /// </summary>
    private static readonly string Exe = Path.Combine(Root, "src", "native", "bin", OutputFolder.Parent.Name, "net48", "BrinoTo.exe");

    public static string Stub(string path)
    {
        return Path.Combine(Root, "stubs", path);
    }

    public static string NewFolder()
    {
        // Each call makes a new folder with a unique name under the system temp folder. The tests
        // never delete these folders.
        return Directory.CreateTempSubdirectory("brinoto-").FullName;
    }

    public static string WriteFile(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public static int Rizom(string folder, params string[] options)
    {
        // The fixed options come first and the caller's are appended. A caller can still replace
        // --exe, --status or --log by repeating it, as OptionErrorTests does with --exe.
        var args = new[] { "--mode", "rizom", "--exe", Stub("rizomuv/rizomuv"), "--status", Path.Combine(folder, "status.txt"), "--log", Path.Combine(folder, "run.log") };
        return Run(null, args.Concat(options).ToArray());
    }

    public static int Run(string tempFolder, params string[] args)
    {
        // BrinoTo is a net48 exe, so it runs under mono found on PATH. ArgumentList passes each
        // argument whole, even when it holds spaces.
        var start = new ProcessStartInfo("mono") { UseShellExecute = false };
        start.ArgumentList.Add(Exe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Only runs given a folder get a new TMPDIR. The others keep the inherited environment.
        if (tempFolder != null) start.Environment["TMPDIR"] = tempFolder;
        using (var process = Process.Start(start))
        {
            // 150000 ms is 150 seconds, well over BrinoTo's 60-second window wait. Kill(true) also
            // ends the processes BrinoTo started, then the TimeoutException fails the test.
            if (!process.WaitForExit(150000))
            {
                process.Kill(true);
                throw new TimeoutException("BrinoTo did not end within 150 seconds.");
            }
            return process.ExitCode;
        }
    }
}
