/*
 * Starts Island-core.exe from the application's base directory and uses a named mutex to decide
 * whether helper processes also start. An instance that cannot take the mutex just launches the
 * core and returns. The owning instance starts a hidden PowerShell bridge script and, if present,
 * an updater, passing each its own process id. It then waits for the core to exit, stops the
 * helpers and releases the mutex. Any exception is shown in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal class Launcher {
    [STAThread]
    private static void Main() {
        string appRoot = AppDomain.CurrentDomain.BaseDirectory;
        using (Mutex mutex = new Mutex(false, @"Local\IslandWork-Media-v4")) {
            bool owned = false;
            try {
                try {
                    // A zero timeout polls without blocking, and false means another process holds
                    // the mutex.
                    owned = mutex.WaitOne(0);
                } catch (AbandonedMutexException) {
                    // An abandoned mutex still passes ownership to this thread, so it counts as
                    // acquired.
                    owned = true;
                }

                string corePath = Path.Combine(appRoot, "Island-core.exe");
                if (!owned) {
                    ProcessStartInfo existing = new ProcessStartInfo(corePath);
                    existing.WorkingDirectory = appRoot;
                    Process.Start(existing);
                    return;
                }

                string bridgePath = Path.Combine(appRoot, "tools\\media-bridge.ps1");
                string powerShellPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
                ProcessStartInfo bridgeInfo = new ProcessStartInfo(
                    powerShellPath,
                    "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + bridgePath + "\" -OwnerPid " + Process.GetCurrentProcess().Id);
                bridgeInfo.WorkingDirectory = appRoot;
                // UseShellExecute must be false for CreateNoWindow to take effect.
                bridgeInfo.UseShellExecute = false;
                bridgeInfo.CreateNoWindow = true;
                bridgeInfo.WindowStyle = ProcessWindowStyle.Hidden;

                Process bridge = Process.Start(bridgeInfo);
                Process updater = null;
                string updaterPath = Path.Combine(appRoot, "tools\\IslandUpdater.exe");
                if (File.Exists(updaterPath)) {
                    ProcessStartInfo updaterInfo = new ProcessStartInfo(updaterPath, "--monitor " + Process.GetCurrentProcess().Id);
                    updaterInfo.WorkingDirectory = appRoot;
                    updaterInfo.UseShellExecute = false;
                    updaterInfo.CreateNoWindow = true;
                    updaterInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    updater = Process.Start(updaterInfo);
                }
                try {
                    ProcessStartInfo coreInfo = new ProcessStartInfo(corePath);
                    coreInfo.WorkingDirectory = appRoot;
                    using (Process core = Process.Start(coreInfo)) {
                        core.WaitForExit();
                    }
                } finally {
                    if (bridge != null) {
                        // After the core closes, the bridge gets two seconds to exit on its own
                        // before it is killed.
                        if (!bridge.WaitForExit(2000)) {
                            bridge.Kill();
                        }
                        bridge.Dispose();
                    }
                    if (updater != null) {
                        // Unlike the bridge, the updater gets no grace period and is killed at
                        // once if still running.
                        if (!updater.HasExited) {
                            updater.Kill();
                        }
                        updater.Dispose();
                    }
                }
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Island", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            } finally {
                // ReleaseMutex throws when this thread does not own the mutex, so it runs only
                // when ownership was gained.
                if (owned) {
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
