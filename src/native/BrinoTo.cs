/*
 * Launches a desktop program and drives it with Win32 calls and UI Automation, picking one of two
 * workflows from the --mode option. In pds mode it starts a new instance and waits until its main
 * window is stable. It then brings that window to the foreground and opens an import dialog by
 * keyboard shortcut, unless such a dialog is already open. It clicks Browse, fills the file dialog
 * with the DXF path and confirms both dialogs. In rizom mode it starts the program with a script
 * argument, waits for its window and optionally for a marker file, and reports progress through a
 * small status file. Both workflows tell the new instance apart from a snapshot of process IDs
 * taken before launch, poll with short sleeps under fixed timeouts, return nonzero exit codes on
 * failure, and write stages to a log whose path Main sets first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;

internal static class BrinoTo
{
    private const int SwRestore = 9;
    private const int SwMaximize = 3;
    /// <summary>
    /// KEYEVENTF_KEYUP; a keybd_event call without this flag is a key press, with it a key release.
    /// </summary>
    private const uint KeyeventfKeyup = 0x2;
    /// <summary>
    /// Control ID of the file-name box in the standard Windows open dialog;
    /// FindEditableFileNameControl compares it, as a string, with the UI Automation AutomationId.
    /// </summary>
    private const int FileNameControlId = 1148;
    private const int DialogOkButtonId = 1;
    /// <summary>
    /// BM_CLICK; a button that receives this message behaves as if it were clicked.
    /// </summary>
    private const uint BmClick = 0x00F5;

    /// <summary>
    /// Callback signature shared by EnumWindows and EnumChildWindows; returning false stops the
    /// enumeration.
    /// </summary>
    private delegate bool EnumWindowsCallback(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Path used by Log; assigned at the very start of Main, either from --log or from a default
    /// under the temp folder, before anything else logs.
    /// </summary>
    private static string _logPath;

    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsHungAppWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
    [DllImport("user32.dll")] private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsCallback callback, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxLength);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool SetWindowText(IntPtr hWnd, string text);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxLength);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool SetDlgItemText(IntPtr hDlg, int nIDDlgItem, string text);
    [DllImport("user32.dll")] private static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// STA is required because Clipboard.SetText, used by the paste fallback, only works on a
    /// single-threaded apartment thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var options = ParseArguments(args);
        _logPath = GetOption(options, "log");
        // An empty or whitespace --log value falls back to a fixed file under the user's temp
        // folder, whose directory is created here.
        if (string.IsNullOrWhiteSpace(_logPath))
        {
            var directory = Path.Combine(Path.GetTempPath(), "WelveFen", "Logs");
            Directory.CreateDirectory(directory);
            _logPath = Path.Combine(directory, "BrinoTo.log");
        }

        // Exit codes: 0 on success, 2 for an unknown mode, 99 for any exception that escapes a
        // workflow, otherwise the code passed to Fail or FailRizom.
        try
        {
            Log("BrinoTo 1.1.8 started");
            // GetOption returns an empty string for a missing key, so ToLowerInvariant never sees
            // null; a missing --mode becomes "" and ends with exit code 2.
            string mode = GetOption(options, "mode").ToLowerInvariant();
            if (mode == "pds") return RunPds(options);
            if (mode == "rizom") return RunRizom(options);
            Log("ERROR: unsupported mode: " + mode);
            return 2;
        }
        catch (Exception exception)
        {
            Log("FATAL: " + exception);
            return 99;
        }
    }

    private static int RunPds(Dictionary<string, string> options)
    {
        var totalTiming = Stopwatch.StartNew();
        string pdsExe = GetOption(options, "exe");
        string dxf = GetOption(options, "file");
        LogPdsTiming(totalTiming, "任务开始；DXF=" + dxf);
        if (!File.Exists(pdsExe)) return Fail(10, "PDS executable does not exist: " + pdsExe);
        if (!File.Exists(dxf) || new FileInfo(dxf).Length == 0) return Fail(11, "DXF input does not exist or is empty: " + dxf);

        // PIDs that exist before launch are skipped by the later window searches, so an instance
        // that was already running is not taken for the new one.
        var beforeIds = GetProcessIds();
        LogPdsTiming(totalTiming, "已记录启动前 PID，共 " + beforeIds.Count + " 个");
        // Captured before Process.Start; FindNewPdsProcess accepts processes that started up to 2
        // s earlier than this moment.
        var launchTimeUtc = DateTime.UtcNow;
        var start = new ProcessStartInfo
        {
            FileName = pdsExe,
            WorkingDirectory = Path.GetDirectoryName(pdsExe),
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Maximized
        };

        // Process.Start with shell execution can return null when no new process is started; that
        // case maps to exit code 12.
        Process pds = Process.Start(start);
        if (pds == null) return Fail(12, "PDS process could not be started.");
        Log("New PDS instance requested. Initial PID=" + pds.Id);
        LogPdsTiming(totalTiming, "已请求启动新 PDS；初始 PID=" + pds.Id);

        // The returned process may differ from the one started: when the initial process has
        // exited or has no window, the search falls back to another newly started matching
        // process.
        pds = WaitForStablePdsWindow(pdsExe, pds, beforeIds, launchTimeUtc, 60000);
        if (pds == null || pds.MainWindowHandle == IntPtr.Zero) return Fail(13, "A new stable PDS main window was not found within 60 seconds.");
        LogPdsTiming(totalTiming, "新 PDS 主窗口稳定；PID=" + pds.Id);
        // Shortcuts are sent only after the new instance owns the foreground window, so the
        // keystrokes do not reach another application.
        if (!ActivateAndMaximize(pds, 8000)) return Fail(19, "The new PDS instance could not be restored and activated. Import shortcuts were not sent.");
        LogPdsTiming(totalTiming, "PDS 已激活并最大化");

        // A short 1.2 s probe looks for an import dialog that is already open; the menu shortcut
        // is sent only when none is found, and the wait after it is 15 s.
        var importWindow = WaitForWindowWithButton(pds.Id, new[] { "浏览", "浏览...", "Browse", "Browse..." }, 1200);
        if (importWindow == null)
        {
            LogPdsTiming(totalTiming, "未发现已打开的导入窗口，开始发送导入快捷键");
            if (!OpenPdsImportDialog(pds)) return Fail(14, "Could not open the PDS CAD/CAM import dialog.");
            LogPdsTiming(totalTiming, "导入快捷键已发送");
            importWindow = WaitForWindowWithButton(pds.Id, new[] { "浏览", "浏览...", "Browse", "Browse..." }, 15000);
        }
        if (importWindow == null) return Fail(15, "PDS import dialog or Browse button was not found in the new PDS instance.");
        LogPdsTiming(totalTiming, "已找到 PDS CAD/CAM 导入窗口");

        // Posting the click returns without waiting for the Browse handler, which opens the file
        // dialog that this thread must then find and fill.
        var browse = FindButton(importWindow, new[] { "浏览", "浏览...", "Browse", "Browse..." });
        if (!InvokeElementNonBlocking(browse)) return Fail(16, "Could not click Browse in the PDS import dialog.");
        LogPdsTiming(totalTiming, "已非阻塞点击浏览按钮");

        // The import window's handle is excluded from the native search because one of its titles
        // also appears in the file-dialog title list; if the handle cannot be read it stays 0 and
        // nothing is excluded.
        int importWindowHandle = 0;
        try { importWindowHandle = importWindow.Current.NativeWindowHandle; } catch { }
        // The native enumeration runs first, with a 1.5 s budget and 25 ms polling; the slower UI
        // Automation search gets another 4 s when it finds nothing, when the handle is no longer a
        // window, or when FromHandle throws.
        IntPtr nativeDialog = WaitForNativeFileDialog(pds.Id, new IntPtr(importWindowHandle), 1500);
        LogPdsTiming(totalTiming, "原生文件窗口检测结束；HWND=" + nativeDialog);
        AutomationElement fileDialog = null;
        if (nativeDialog != IntPtr.Zero && IsWindow(nativeDialog))
        {
            try { fileDialog = AutomationElement.FromHandle(nativeDialog); } catch { }
        }
        if (fileDialog == null) fileDialog = WaitForFileDialog(importWindow, 4000);
        if (fileDialog == null) return Fail(17, "Windows file selection dialog was not found.");
        LogPdsTiming(totalTiming, "已取得文件窗口");
        if (!SetFileDialogPath(fileDialog, dxf)) return Fail(18, "Could not enter the DXF path in the file selection dialog.");
        LogPdsTiming(totalTiming, "已填写 DXF");
        var open = FindButton(fileDialog, new[] { "打开", "Open", "确定", "OK" });
        // If the Open button is missing or cannot be clicked, Enter is sent instead to whichever
        // window has keyboard focus.
        if (!InvokeElementNonBlocking(open))
        {
            SendKeys.SendWait("{ENTER}");
            Log("Open button was not invokable; Enter was sent as fallback.");
        }
        LogPdsTiming(totalTiming, "已非阻塞点击打开按钮");

        // The file dialog closing is taken as proof that the path was accepted; if it is still
        // open after 10 s, the task fails with code 18.
        if (!WaitUntilWindowClosed(fileDialog, 10000)) return Fail(18, "The file selection dialog did not accept the DXF path.");
        LogPdsTiming(totalTiming, "兼容路径文件窗口等待结束");
        var okButton = FindButton(importWindow, new[] { "确定", "OK", "Ok" });
        // OK uses the blocking InvokeElement; a button that cannot be found or clicked gives code
        // 15.
        if (!InvokeElement(okButton)) return Fail(15, "OK button of the PDS import dialog was not found or could not be clicked.");
        Thread.Sleep(700);
        // The process is looked up again for up to 5 s, and the earlier object is kept when that
        // search returns null; the result of the final activation is ignored.
        pds = WaitForStablePdsWindow(pdsExe, pds, beforeIds, launchTimeUtc, 5000) ?? pds;

        ActivateWithoutResize(pds, 5000);
        Log("SUCCESS: PDS import task completed in new PID " + pds.Id + ": " + dxf);
        LogPdsTiming(totalTiming, "任务完成（兼容路径）");
        return 0;
    }

    private static int RunRizom(Dictionary<string, string> options)
    {
        string exe = GetOption(options, "exe");
        string script = GetOption(options, "script");
        string input = GetOption(options, "input");
        string output = GetOption(options, "output");
        string loaded = GetOption(options, "loaded");
        string statusPath = GetOption(options, "status");
        // In this mode, failures also go to the status file through FailRizom, so a reader of
        // --status sees ERROR together with the same code.
        if (!File.Exists(exe)) return FailRizom(30, "RizomUV executable does not exist: " + exe, statusPath);
        if (!File.Exists(script) || new FileInfo(script).Length == 0) return FailRizom(31, "RizomUV Lua script does not exist or is empty: " + script, statusPath);
        // --input is optional and is only validated here; it is not passed to the process, and
        // --output appears only in the status message.
        if (!string.IsNullOrWhiteSpace(input) && (!File.Exists(input) || new FileInfo(input).Length == 0)) return FailRizom(34, "RizomUV input does not exist or is empty: " + input, statusPath);

        var beforeIds = GetProcessIds();
        WriteStatus(statusPath, "STARTING", "Launching a new RizomUV instance");
        // The script path is wrapped in quotes so that a path containing spaces stays a single
        // argument.
        var start = new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = Path.GetDirectoryName(exe),
            Arguments = "-cfit \"" + script + "\"",
            UseShellExecute = false
        };

        var process = Process.Start(start);
        if (process == null) return FailRizom(33, "RizomUV process could not be started.", statusPath);
        Log("RizomUV launch requested. PID=" + process.Id + ", Lua=" + script);

        // The window wait and the activation are best effort; a missing window or a failed
        // activation does not fail the task.
        var window = WaitForProcessWindow(exe, process, beforeIds, 60000);
        if (window != null) ActivateAndMaximize(window, 5000);

        // With a --loaded path, success requires a non-empty file at that path within 60 s,
        // checked every 250 ms; if the process exits first the code is 35, and a timeout gives 36.
        if (!string.IsNullOrWhiteSpace(loaded))
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < 60000)
            {
                if (File.Exists(loaded) && new FileInfo(loaded).Length > 0)
                {
                    WriteStatus(statusPath, "LOADED", "RizomUV loaded the task input. Output=" + output);
                    Log("SUCCESS: RizomUV task input loaded. Marker=" + loaded);
                    return 0;
                }
                try
                {
                    // Errors while reading HasExited are ignored and polling continues.
                    if (process.HasExited) return FailRizom(35, "RizomUV exited before confirming that the input was loaded.", statusPath);
                }
                catch { }
                Thread.Sleep(250);
            }
            return FailRizom(36, "RizomUV did not confirm the input load within 60 seconds.", statusPath);
        }

        // Without a marker, success is reported as soon as the window wait ends, even when no
        // window was found.
        WriteStatus(statusPath, "LOADED", "RizomUV started.");
        Log("SUCCESS: RizomUV started. PID=" + process.Id + ", Lua=" + script);
        return 0;
    }

    /// <summary>
    /// Polls every 250 ms until timeoutMs. The launched process wins as soon as it has a main
    /// window. Otherwise, processes with the executable's base name are considered, and the one
    /// with the latest StartTime among those that have a window is returned. Null means no window
    /// appeared in time.
    /// </summary>
    private static Process WaitForProcessWindow(string exePath, Process initial, HashSet<int> excludedPids, int timeoutMs)
    {
        var processName = Path.GetFileNameWithoutExtension(exePath);
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                initial.Refresh();
                if (!initial.HasExited && initial.MainWindowHandle != IntPtr.Zero) return initial;
            }
            catch { }

            try
            {
                var candidates = Process.GetProcessesByName(processName);
                Process best = null;
                foreach (var candidate in candidates)
                {
                    try
                    {
                        // A PID from the pre-launch snapshot is skipped unless it is the launched
                        // process itself.
                        if (excludedPids.Contains(candidate.Id) && candidate.Id != initial.Id) continue;
                        candidate.Refresh();
                        if (candidate.MainWindowHandle == IntPtr.Zero) continue;
                        if (best == null || candidate.StartTime > best.StartTime) best = candidate;
                    }
                    catch { }
                }
                if (best != null) return best;
            }
            catch { }
            Thread.Sleep(250);
        }
        return null;
    }

    /// <summary>
    /// A window counts as stable after eight consecutive samples return the same visible, non-hung
    /// handle. A different handle restarts the count at 1. A hidden, invalid or hung window, or an
    /// exception, resets it to 0, while a round with no candidate leaves it unchanged. Example:
    /// handles A, A, B, then seven more B samples return on the eighth B. Each round sleeps 250 ms,
    /// so stability takes at least about 1.75 s.
    /// </summary>
    private static Process WaitForStablePdsWindow(string exePath, Process initial, HashSet<int> excludedPids, DateTime launchTimeUtc, int timeoutMs)
    {
        var stopwatch = Stopwatch.StartNew();
        IntPtr stableHandle = IntPtr.Zero;
        int stableSamples = 0;
        Process stableProcess = null;

        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            var candidate = FindNewPdsProcess(exePath, initial, excludedPids, launchTimeUtc);
            if (candidate != null)
            {
                try
                {
                    candidate.Refresh();
                    IntPtr handle = candidate.MainWindowHandle;
                    if (handle != IntPtr.Zero && IsWindow(handle) && IsWindowVisible(handle) && !IsHungAppWindow(handle))
                    {
                        // Errors from WaitForInputIdle are ignored; the call only adds up to 250
                        // ms to a sample while the application is busy.
                        try { candidate.WaitForInputIdle(250); } catch { }
                        if (handle == stableHandle) stableSamples++;
                        else
                        {
                            stableHandle = handle;
                            stableSamples = 1;
                            stableProcess = candidate;
                        }
                        if (stableSamples >= 8)
                        {
                            Log("Stable PDS window detected. PID=" + candidate.Id + ", HWND=" + handle + ", samples=" + stableSamples);
                            return stableProcess ?? candidate;
                        }
                    }
                    else
                    {
                        stableHandle = IntPtr.Zero;
                        stableSamples = 0;
                        stableProcess = null;
                    }
                }
                catch
                {
                    stableHandle = IntPtr.Zero;
                    stableSamples = 0;
                    stableProcess = null;
                }
            }
            Thread.Sleep(250);
        }
        return null;
    }

    /// <summary>
    /// Returns the initial process while it is alive and has a main window. Otherwise it scans
    /// every running process that is not in the snapshot, and returns null when nothing matches.
    /// </summary>
    private static Process FindNewPdsProcess(string exePath, Process initial, HashSet<int> excludedPids, DateTime launchTimeUtc)
    {
        if (initial != null)
        {
            try
            {
                initial.Refresh();
                if (!initial.HasExited && initial.MainWindowHandle != IntPtr.Zero)
                    return initial;
            }
            catch { }
        }

        Process fallback = null;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (excludedPids.Contains(process.Id)) continue;
                // Processes started more than 2 s before launchTimeUtc are rejected; StartTime is
                // in local time, hence the conversion with ToUniversalTime.
                if (process.StartTime.ToUniversalTime() < launchTimeUtc.AddSeconds(-2)) continue;
                string name = process.ProcessName.ToLowerInvariant();
                // A process matches by its name, or, when it has a main window, by its window
                // title; each is lowercased and checked for either of two fragments.
                bool pdsProcess = name.Contains("pds") || name.Contains("optitex");
                if (!pdsProcess && process.MainWindowHandle != IntPtr.Zero)
                {
                    string title = process.MainWindowTitle.ToLowerInvariant();
                    pdsProcess = title.Contains("pds") || title.Contains("optitex");
                }
                if (!pdsProcess) continue;

                // A windowed match replaces the current pick only if it started later; a
                // windowless match is taken only while nothing has been picked. For example, with
                // a windowless X seen first, a windowed Y that started after X wins, while one
                // that started before X leaves X in place.
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    if (fallback == null || process.StartTime > fallback.StartTime) fallback = process;
                }
                else if (fallback == null)
                {
                    fallback = process;
                }
            }
            catch { }
        }
        return fallback;
    }

    /// <summary>
    /// Only the IDs are kept; each Process object is disposed at once, and an error while reading
    /// an ID skips that process.
    /// </summary>
    private static HashSet<int> GetProcessIds()
    {
        var result = new HashSet<int>();
        foreach (var process in Process.GetProcesses())
        {
            try { result.Add(process.Id); }
            catch { }
            finally { process.Dispose(); }
        }
        return result;
    }

    /// <summary>
    /// Returns false at once when the process has no main window yet. Otherwise each round
    /// restores, maximizes and forces the window to the foreground, and it succeeds only when the
    /// foreground window belongs to the process. Rounds repeat until timeoutMs; exceptions are
    /// logged and count as failure.
    /// </summary>
    private static bool ActivateAndMaximize(Process process, int timeoutMs)
    {
        try
        {
            process.Refresh();
            IntPtr handle = process.MainWindowHandle;
            if (handle == IntPtr.Zero) return false;
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                process.Refresh();
                handle = process.MainWindowHandle;
                if (handle == IntPtr.Zero || !IsWindow(handle))
                {
                    Thread.Sleep(150);
                    continue;
                }

                // Restoring first brings a minimized window back before the maximize command is
                // applied.
                ShowWindow(handle, SwRestore);
                Thread.Sleep(100);
                ShowWindow(handle, SwMaximize);
                BringWindowToTop(handle);

                // Windows restricts which threads may change the foreground window; attaching this
                // thread's input to the current foreground thread and to the target's thread lets
                // SetForegroundWindow take effect.
                IntPtr foreground = GetForegroundWindow();
                uint foregroundThread = GetWindowThreadProcessId(foreground, out _);
                uint targetThread = GetWindowThreadProcessId(handle, out _);
                uint currentThread = GetCurrentThreadId();
                bool attachedForeground = foregroundThread != 0 && foregroundThread != currentThread &&
                                         AttachThreadInput(currentThread, foregroundThread, true);
                bool attachedTarget = targetThread != 0 && targetThread != currentThread &&
                                      AttachThreadInput(currentThread, targetThread, true);
                SetForegroundWindow(handle);
                BringWindowToTop(handle);
                // Attached threads share input state, so both attachments are undone in reverse
                // order right after the switch.
                if (attachedTarget) AttachThreadInput(currentThread, targetThread, false);
                if (attachedForeground) AttachThreadInput(currentThread, foregroundThread, false);
                Thread.Sleep(200);
                if (ForegroundBelongsTo(process.Id))
                {
                    Log("Application window restored, maximized and activated. HWND=" + handle + ", foreground=" + GetForegroundWindow());
                    return true;
                }
                Thread.Sleep(150);
            }
            Log("Application activation timed out. PID=" + process.Id + ", foreground=" + GetForegroundWindow());
            return false;
        }
        catch (Exception exception)
        {
            Log("ActivateAndMaximize warning: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Uses the same foreground check as ActivateAndMaximize but without attaching thread input and
    /// without resizing; only a minimized window is restored, so the window's size and position
    /// stay as they are. Returns false after timeoutMs, or on an exception, which is logged.
    /// </summary>
    private static bool ActivateWithoutResize(Process process, int timeoutMs)
    {
        try
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                process.Refresh();
                IntPtr handle = process.MainWindowHandle;
                if (handle == IntPtr.Zero || !IsWindow(handle))
                {
                    Thread.Sleep(100);
                    continue;
                }

                if (IsIconic(handle)) ShowWindow(handle, SwRestore);
                BringWindowToTop(handle);
                SetForegroundWindow(handle);
                Thread.Sleep(100);
                if (ForegroundBelongsTo(process.Id))
                {
                    Log("Application activated without resizing. HWND=" + handle);
                    return true;
                }
            }
            Log("Application activation without resize timed out. PID=" + process.Id);
            return false;
        }
        catch (Exception exception)
        {
            Log("ActivateWithoutResize warning: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false when no window is in the foreground. It compares the PID that owns the
    /// foreground window, so any window of the process counts, including its dialogs.
    /// </summary>
    private static bool ForegroundBelongsTo(int processId)
    {
        IntPtr handle = GetForegroundWindow();
        if (handle == IntPtr.Zero) return false;
        uint foregroundPid;
        GetWindowThreadProcessId(handle, out foregroundPid);
        return foregroundPid == processId;
    }

    private static bool OpenPdsImportDialog(Process pds)
    {
        // The PDS window was already restored/maximized before this point.
        // Reactivate without resizing, wait briefly, and then send keys.
        if (!ActivateWithoutResize(pds, 8000))
        {
            Log("PDS import shortcut cancelled because PDS is not foreground.");
            return false;
        }
        // Foreground ownership is checked again before and between the keystrokes. If another
        // window has taken focus, the remaining keys are not sent, so they cannot trigger actions
        // elsewhere.
        Thread.Sleep(1000);
        try
        {
            if (!ForegroundBelongsTo(pds.Id)) return false;

            // Alt+F opens the File menu.
            keybd_event(0x12, 0, 0, UIntPtr.Zero);
            keybd_event(0x46, 0, 0, UIntPtr.Zero); // F
            keybd_event(0x46, 0, KeyeventfKeyup, UIntPtr.Zero);
            keybd_event(0x12, 0, KeyeventfKeyup, UIntPtr.Zero);
            // Each step of the shortcut is separated by 500 ms before the foreground check and the
            // next key.
            Thread.Sleep(500);
            if (!ForegroundBelongsTo(pds.Id))
            {
                Log("PDS lost foreground after Alt+F; remaining shortcuts cancelled.");
                return false;
            }

            keybd_event(0x45, 0, 0, UIntPtr.Zero); // E
            keybd_event(0x45, 0, KeyeventfKeyup, UIntPtr.Zero);
            Thread.Sleep(500);
            if (!ForegroundBelongsTo(pds.Id))
            {
                Log("PDS lost foreground after E; remaining shortcuts cancelled.");
                return false;
            }

            keybd_event(0x49, 0, 0, UIntPtr.Zero); // I
            keybd_event(0x49, 0, KeyeventfKeyup, UIntPtr.Zero);
            Log("PDS import menu shortcut sent.");
            return true;
        }
        catch (Exception exception)
        {
            Log("PDS import menu shortcut failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Polls every 200 ms. Each round first searches native windows of the process for an exact
    /// import-window title. It then checks the top-level UI Automation windows of that process. A
    /// window is returned only if it contains one of the requested buttons; null means timeout.
    /// </summary>
    private static AutomationElement WaitForWindowWithButton(int processId, string[] buttonNames, int timeoutMs)
    {
        var stopwatch = Stopwatch.StartNew();
        var preferredTitles = new[]
        {
            "输入 CAD/CAM 文件", "输入CAD/CAM文件", "输入 CAD/CAM 文件 - DXF", "Input CAD/CAM File"
        };
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            IntPtr nativeWindow = FindNativeWindow(processId, preferredTitles, IntPtr.Zero);
            if (nativeWindow != IntPtr.Zero)
            {
                try
                {
                    var root = AutomationElement.FromHandle(nativeWindow);
                    if (root != null && FindButton(root, buttonNames) != null) return root;
                }
                catch { }
            }

            var children = AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition);
            foreach (AutomationElement child in children)
            {
                try
                {
                    if (child.Current.ProcessId != processId) continue;
                    var name = child.Current.Name ?? "";
                    var className = child.Current.ClassName ?? "";
                    // "#32770" is the standard Windows dialog class; any other window needs a
                    // title containing one of several English or Chinese fragments.
                    bool looksLikeImportWindow = className == "#32770" ||
                                                 name.IndexOf("CAD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                 name.IndexOf("Input", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                 name.Contains("输入") || name.Contains("导入");
                    if (looksLikeImportWindow && FindButton(child, buttonNames) != null) return child;
                }
                catch { }
            }
            Thread.Sleep(200);
        }
        return null;
    }

    /// <summary>
    /// Looks for a window of the parent's process, other than the parent itself, that holds an
    /// editable file-name field. It tries the native title search first, then top-level UI
    /// Automation windows that look like dialogs, polling every 200 ms until timeoutMs.
    /// </summary>
    private static AutomationElement WaitForFileDialog(AutomationElement parent, int timeoutMs)
    {
        int parentHandle = 0;
        try { parentHandle = parent.Current.NativeWindowHandle; } catch { }
        var stopwatch = Stopwatch.StartNew();
        var dialogTitles = new[]
        {
            "打开", "Open", "输入 CAD/CAM 文件 - DXF", "输入 CAD/CAM 文件"
        };

        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            // The process ID is read again each round; if it cannot be read it stays 0, and
            // FindNativeWindow then searches windows of all processes.
            int parentProcessId = 0;
            try { parentProcessId = parent.Current.ProcessId; } catch { }

            IntPtr nativeDialog = FindNativeWindow(parentProcessId, dialogTitles, new IntPtr(parentHandle));
            if (nativeDialog != IntPtr.Zero)
            {
                try
                {
                    var nativeRoot = AutomationElement.FromHandle(nativeDialog);
                    if (nativeRoot != null && FindEditableFileNameControl(nativeRoot) != null) return nativeRoot;
                }
                catch { }
            }

            var children = AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition);
            foreach (AutomationElement child in children)
            {
                try
                {
                    // Skips the import window itself, because its title can match the file-dialog
                    // titles.
                    if (child.Current.NativeWindowHandle == parentHandle) continue;
                    if (child.Current.ProcessId != parentProcessId) continue;
                    var className = child.Current.ClassName ?? "";
                    var name = child.Current.Name ?? "";
                    bool looksLikeDialog = className == "#32770" ||
                                           name.Equals("Open", StringComparison.OrdinalIgnoreCase) ||
                                           name.Contains("打开");
                    if (!looksLikeDialog) continue;
                    if (FindEditableFileNameControl(child) != null) return child;
                }
                catch { }
            }
            Thread.Sleep(200);
        }
        return null;
    }

    /// <summary>
    /// Polls every 25 ms; a hit must also still be a live, visible window. Returns IntPtr.Zero on
    /// timeout.
    /// </summary>
    private static IntPtr WaitForNativeFileDialog(int processId, IntPtr excluded, int timeoutMs)
    {
        var titles = new[] { "打开", "Open", "输入 CAD/CAM 文件 - DXF", "输入 CAD/CAM 文件" };
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            IntPtr dialog = FindNativeWindow(processId, titles, excluded);
            if (dialog != IntPtr.Zero && IsWindow(dialog) && IsWindowVisible(dialog)) return dialog;
            Thread.Sleep(25);
        }
        return IntPtr.Zero;
    }

    private static bool SubmitNativeFileDialog(IntPtr dialog, string path)
    {
        try
        {
            if (!IsWindow(dialog)) return false;
            IntPtr nameControl = GetDlgItem(dialog, FileNameControlId);
            IntPtr openButton = GetDlgItem(dialog, DialogOkButtonId);
            if (nameControl == IntPtr.Zero || openButton == IntPtr.Zero) return false;

            IntPtr editHandle = FindEditControl(nameControl);
            if (editHandle == IntPtr.Zero) return false;
            if (!SetWindowText(editHandle, path)) return false;
            Thread.Sleep(50);
            var actualValue = new StringBuilder(Math.Max(1024, path.Length + 16));
            GetWindowText(editHandle, actualValue, actualValue.Capacity);
            if (!string.Equals(actualValue.ToString(), path, StringComparison.OrdinalIgnoreCase))
            {
                Log("Native file-name verification failed. Actual=" + actualValue);
                return false;
            }

            SendMessage(openButton, BmClick, IntPtr.Zero, IntPtr.Zero);
            return true;
        }
        catch (Exception exception)
        {
            Log("Native file-dialog submission failed: " + exception.Message);
            return false;
        }
    }

    private static bool SubmitFileDialogByKeyboard(IntPtr dialog, string path)
    {
        try
        {
            if (!IsWindow(dialog)) return false;
            ShowWindow(dialog, SwRestore);
            BringWindowToTop(dialog);
            SetForegroundWindow(dialog);
            Thread.Sleep(50);
            if (GetForegroundWindow() != dialog) return false;

            Clipboard.SetText(path);
            SendKeys.SendWait("^a");
            SendKeys.SendWait("^v");
            SendKeys.SendWait("{ENTER}");
            Log("DXF path submitted through focused file-name field.");
            return true;
        }
        catch (Exception exception)
        {
            Log("Keyboard file-dialog submission failed: " + exception.Message);
            return false;
        }
    }

    private static IntPtr FindEditControl(IntPtr root)
    {
        if (root == IntPtr.Zero) return IntPtr.Zero;
        var className = new StringBuilder(128);
        GetClassName(root, className, className.Capacity);
        if (className.ToString().Equals("Edit", StringComparison.OrdinalIgnoreCase)) return root;

        IntPtr found = IntPtr.Zero;
        EnumChildWindows(root, delegate(IntPtr child, IntPtr ignored)
        {
            var childClass = new StringBuilder(128);
            GetClassName(child, childClass, childClass.Capacity);
            if (childClass.ToString().Equals("Edit", StringComparison.OrdinalIgnoreCase))
            {
                found = child;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    private static bool WaitUntilNativeWindowClosed(IntPtr window, int timeoutMs)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < timeoutMs && IsWindow(window)) Thread.Sleep(50);
        return !IsWindow(window);
    }

    /// <summary>
    /// Walks all top-level windows; a processId of 0 accepts every process. For each window of the
    /// target process it checks the window's own title, then its descendants, since
    /// EnumChildWindows recurses. It stops at the first match that is not the excluded handle, and
    /// the found checks end the outer walk once a child has matched.
    /// </summary>
    private static IntPtr FindNativeWindow(int processId, string[] titles, IntPtr excluded)
    {
        IntPtr found = IntPtr.Zero;
        EnumWindowsCallback callback = delegate(IntPtr window, IntPtr ignored)
        {
            if (found != IntPtr.Zero) return false;
            uint windowPid;
            GetWindowThreadProcessId(window, out windowPid);
            if (processId != 0 && (int)windowPid != processId) return true;
            if (window != excluded && WindowTitleMatches(window, titles))
            {
                found = window;
                return false;
            }

            EnumChildWindows(window, delegate(IntPtr child, IntPtr childIgnored)
            {
                if (child != excluded && WindowTitleMatches(child, titles))
                {
                    found = child;
                    return false;
                }
                return found == IntPtr.Zero;
            }, IntPtr.Zero);
            return found == IntPtr.Zero;
        };
        EnumWindows(callback, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Exact, case-insensitive match after trimming; a title longer than the 512-character buffer
    /// is cut off, and an untitled window never matches.
    /// </summary>
    private static bool WindowTitleMatches(IntPtr window, string[] titles)
    {
        var title = new StringBuilder(512);
        GetWindowText(window, title, title.Capacity);
        string value = title.ToString().Trim();
        if (value.Length == 0) return false;
        foreach (var expected in titles)
            if (value.Equals(expected, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Sets the path directly through ValuePattern when the edit supports it. If the pattern is
    /// missing or SetValue throws, it focuses the edit and pastes the path with Ctrl+A and Ctrl+V,
    /// which replaces the clipboard text. True from the paste branch only means the keys were sent.
    /// </summary>
    private static bool SetFileDialogPath(AutomationElement dialog, string path)
    {
        var edit = FindEditableFileNameControl(dialog);
        if (edit == null) return false;
        try
        {
            object patternObject;
            if (edit.TryGetCurrentPattern(ValuePattern.Pattern, out patternObject))
            {
                ((ValuePattern)patternObject).SetValue(path);
                Log("DXF path entered through UI Automation ValuePattern.");
                return true;
            }
        }
        catch (Exception exception) { Log("ValuePattern failed: " + exception.Message); }

        try
        {
            edit.SetFocus();
            Clipboard.SetText(path);
            Thread.Sleep(50);
            // Ctrl stays down around both A and V, so they arrive as select-all and then paste,
            // replacing any text in the field.
            keybd_event(0x11, 0, 0, UIntPtr.Zero); // Ctrl
            keybd_event(0x41, 0, 0, UIntPtr.Zero); // A
            keybd_event(0x41, 0, KeyeventfKeyup, UIntPtr.Zero);
            keybd_event(0x56, 0, 0, UIntPtr.Zero); // V
            keybd_event(0x56, 0, KeyeventfKeyup, UIntPtr.Zero);
            keybd_event(0x11, 0, KeyeventfKeyup, UIntPtr.Zero);
            Log("DXF path entered through clipboard fallback.");
            return true;
        }
        catch (Exception exception)
        {
            Log("Clipboard fallback failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Prefers the enabled Edit whose AutomationId is the file-name control ID. Otherwise it
    /// returns the last enabled Edit in UI Automation order, or null when there is none; elements
    /// that throw while being read are skipped.
    /// </summary>
    private static AutomationElement FindEditableFileNameControl(AutomationElement root)
    {
        var edits = root.FindAll(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
        AutomationElement fallback = null;
        foreach (AutomationElement edit in edits)
        {
            try
            {
                if (!edit.Current.IsEnabled) continue;
                if (edit.Current.AutomationId == FileNameControlId.ToString()) return edit; // Windows common-dialog file-name edit.
                fallback = edit;
            }
            catch { }
        }
        return fallback;
    }

    /// <summary>
    /// Returns the first descendant button, in UI Automation order, whose trimmed name equals any
    /// entry ignoring case. Partial matches do not count, which is why callers list names both with
    /// and without "...". A null root returns null.
    /// </summary>
    private static AutomationElement FindButton(AutomationElement root, string[] names)
    {
        if (root == null) return null;
        var buttons = root.FindAll(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
        foreach (AutomationElement button in buttons)
        {
            try
            {
                string name = (button.Current.Name ?? "").Trim();
                foreach (var expected in names)
                    if (name.Equals(expected, StringComparison.OrdinalIgnoreCase)) return button;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Uses InvokePattern when the element supports it; otherwise it focuses the element and sends
    /// Enter. True means the action was issued without an exception, not that the target reacted.
    /// </summary>
    private static bool InvokeElement(AutomationElement element)
    {
        if (element == null) return false;
        try
        {
            object patternObject;
            if (element.TryGetCurrentPattern(InvokePattern.Pattern, out patternObject))
            {
                ((InvokePattern)patternObject).Invoke();
                return true;
            }
            element.SetFocus();
            SendKeys.SendWait("{ENTER}");
            return true;
        }
        catch (Exception exception)
        {
            Log("InvokeElement failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// With a native handle it posts BM_CLICK, which returns without waiting for the click to be
    /// handled. Without a handle, or when posting fails, InvokeElement runs on a thread-pool
    /// thread; this method still returns true, and a later failure is only logged.
    /// </summary>
    private static bool InvokeElementNonBlocking(AutomationElement element)
    {
        if (element == null) return false;
        try
        {
            int handle = element.Current.NativeWindowHandle;
            if (handle != 0 && PostMessage(new IntPtr(handle), BmClick, IntPtr.Zero, IntPtr.Zero))
                return true;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try { InvokeElement(element); }
                catch { }
            });
            return true;
        }
        catch (Exception exception)
        {
            Log("InvokeElementNonBlocking failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// A window counts as closed once UI Automation no longer resolves its saved handle: a null
    /// result or an exception both count, and so does failing to read the handle at all. Polls
    /// every 150 ms and returns false if the window still resolves after timeoutMs.
    /// </summary>
    private static bool WaitUntilWindowClosed(AutomationElement window, int timeoutMs)
    {
        int handle = 0;
        try { handle = window.Current.NativeWindowHandle; }
        catch { return true; }
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            try { if (AutomationElement.FromHandle(new IntPtr(handle)) == null) return true; }
            catch { return true; }
            Thread.Sleep(150);
        }
        return false;
    }

    /// <summary>
    /// Parses "--key value" pairs; a key followed by nothing, or by another "--" token, gets the
    /// value "true". Other tokens are ignored, later duplicates overwrite earlier ones, and keys
    /// compare case-insensitively. Example: --mode pds --verbose --file a.dxf gives mode=pds,
    /// verbose=true and file=a.dxf.
    /// </summary>
    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < args.Length; index++)
        {
            if (!args[index].StartsWith("--")) continue;
            string key = args[index].Substring(2);
            string value = index + 1 < args.Length && !args[index + 1].StartsWith("--")
                ? args[++index] : "true";
            result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// Returns an empty string for a missing key, so callers never receive null.
    /// </summary>
    private static string GetOption(Dictionary<string, string> options, string key)
    {
        string value;
        return options.TryGetValue(key, out value) ? value : "";
    }

    /// <summary>
    /// Logs the message and returns the same code, so the log entry and the process exit code
    /// match.
    /// </summary>
    private static int Fail(int code, string message)
    {
        Log("ERROR " + code + ": " + message);
        return code;
    }

    /// <summary>
    /// The status file is written before the log entry, and its message carries the code as a
    /// prefix, for example "36: RizomUV did not confirm...".
    /// </summary>
    private static int FailRizom(int code, string message, string statusPath)
    {
        WriteStatus(statusPath, "ERROR", code + ": " + message);
        return Fail(code, message);
    }

    /// <summary>
    /// Does nothing for an empty path. Errors are logged as warnings and never reach the caller.
    /// </summary>
    private static void WriteStatus(string path, string state, string message)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string temp = path + ".tmp";
            // Three lines, state=, time= in round-trip "o" format, and message=, written as UTF-8
            // without a byte-order mark.
            File.WriteAllText(temp, "state=" + state + Environment.NewLine + "time=" + DateTime.Now.ToString("o") + Environment.NewLine + "message=" + message + Environment.NewLine, new UTF8Encoding(false));
            // File.Move fails when the destination exists, so the old file is deleted first;
            // between the delete and the move, no status file exists.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
        catch (Exception exception)
        {
            Log("WriteStatus warning: " + exception.Message);
        }
    }

    /// <summary>
    /// Each call opens, appends to and closes the file. Every error, including an unset path, is
    /// swallowed, so logging cannot break a workflow.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string directory = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.AppendAllText(_logPath,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Prefixes the stage with the milliseconds elapsed on the task stopwatch that RunPds starts at
    /// its beginning.
    /// </summary>
    private static void LogPdsTiming(Stopwatch timing, string stage)
    {
        Log("[PDS计时 +" + timing.ElapsedMilliseconds + "ms] " + stage);
    }
}
