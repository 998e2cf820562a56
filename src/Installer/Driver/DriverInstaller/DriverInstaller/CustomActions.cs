/*
 * Windows Installer custom actions, built on the WiX DTF library, that add and remove a driver
 * package and tidy up after a product. Install and uninstall both run the system pnputil tool and
 * read their inputs from CustomActionData, the way deferred actions receive properties.
 * UninstallDriver scans the Windows INF folder for oem*.inf files whose CatalogFile line names the
 * target catalog, then hands each match to UninstallMatchedDriver. The other actions decrement
 * shared-DLL reference counts, end a named process and delete a data folder, or just wait. Each
 * action returns Success or Failure to the installer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using WixToolset.Dtf.WindowsInstaller;

namespace DriverInstallation
{
    /// <summary>
    /// pnputil exit codes that the two pnputil actions treat as success; ErrorNoMoreItems is
    /// accepted only by InstallDriver.
    /// </summary>
    public enum PnputilReturnCode
    {
        Success = 0,
        SuccessRebootInitiated = 1641,
        SuccessRebootRequired = 3010, /* 0xBC2 */
        ServiceMarkedForDelete = 1072,
        ErrorNoMoreItems = 259
    }

    public class CustomActions
    {
        /// <summary>
        /// Blocks the installer thread for a fixed 10 seconds and always returns Success, so the
        /// installer waits before its next action.
        /// </summary>
        [CustomAction]
        public static ActionResult ServiceStartDelay(Session session)
        {
            session.Log("Delaying 10 seconds for service start.");
            Thread.Sleep(10000);
            return ActionResult.Success;
        }

        /// <summary>
        /// Lowers the reference count of the three listed driver files in the SharedDlls registry
        /// key, for value names containing both the product text and one of the file names.
        /// </summary>
        [CustomAction]
        public static ActionResult CleanupWDTFiles(Session session)
        {
            try
            {
                string productKey = "Intel(R) Extreme Tuning Utility";
                List<string> wdtFileList = new List<string>(new string[]{"iccwdt.sys", "iccwdt.cat", "iccwdt.inf"  });
                using (RegistryKey sharedDlls = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDlls", true))
                {
                    foreach(string valueName in sharedDlls.GetValueNames())
                    {
                        // Both sides are lowercased so the match ignores case, since value names
                        // are file paths of any casing.
                        string lowValueName = valueName.ToLower();
                        bool isMatch = false;
                        if(lowValueName.Contains(productKey.ToLower()))
                        {
                            foreach(string wdtFile in wdtFileList)
                            {
                                if(lowValueName.Contains(wdtFile))
                                {
                                    isMatch = true;
                                    break;
                                }
                            }
                        }
                        // A count of 1 is left as is and only higher counts go down, so 3 becomes
                        // 2 and 1 stays 1.
                        if (isMatch)
                        {
                            // The value is parsed from its string form; data that is not an
                            // integer is skipped and is not treated as an error.
                            if(int.TryParse(sharedDlls.GetValue(valueName).ToString(), out int referenceCount))
                            {
                                if(referenceCount > 1)
                                {
                                    sharedDlls.SetValue(valueName, referenceCount - 1);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Ends every process with the exact, case-sensitive name given, then deletes a fixed data
        /// folder recursively; a missing folder still counts as Success.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveTelemetryData(Session session)
        {
            session.Log("Starting Removal of Telemetry data.");
            try
            {
                session.Log("Waiting for service stop.");
                foreach (Process process in Process.GetProcesses())
                {
                    if (process.ProcessName.Equals("PerfTune"))
                    {
                        session.Log("service is stopped.");
                        process.Kill();
                    }
                }

                // Process.Kill returns before the process has fully exited, so the pause gives
                // ended processes time to release open files before the folder is deleted.
                Thread.Sleep(2000);
                if (Directory.Exists("C:\\ProgramData\\Intel\\Intel Extreme Tuning Utility\\Intel Telemetry"))
                {
                    Directory.Delete("C:\\ProgramData\\Intel\\Intel Extreme Tuning Utility\\Intel Telemetry", true);
                    session.Log("Telemetry Data Removed.");
                }
            }
            catch (Exception ex)
            {
                session.Log("Unable to remove Telemetry data.");
                session.Log(ex.Message);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// DriverCat holds the catalog name without its .cat extension and comes from
        /// CustomActionData, so this runs as a deferred action.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallDriver(Session session)
        {
            ActionResult result = ActionResult.Success;

            string driverCatalogFile = session.CustomActionData["DriverCat"];

            session.Log("Begin searching for oem#.inf for {0}", driverCatalogFile);

            string windows_path = Environment.GetEnvironmentVariable("windir");
            session.Log("Windows Path: {0}", windows_path);

            string windows_inf_path = "";
            try
            {
                windows_inf_path = Path.Combine(windows_path, "INF");
            }
            catch
            {
                session.Log("Could not combine Windows path.");
                return ActionResult.Failure;
            }

            session.Log("Windows INF Path: {0}", windows_inf_path);

            DirectoryInfo directory_info = null;
            try
            {
                directory_info = new DirectoryInfo(windows_inf_path);
            }
            catch
            {
                session.Log("Could not create directory info.");
                return ActionResult.Failure;
            }

            List<FileInfo> oemFileCollection = new List<FileInfo>();
            // Only files directly in the INF folder are checked, which is where pnputil stores
            // renamed packages as oemN.inf.
            foreach (FileInfo file in directory_info.EnumerateFiles("oem*.inf", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    //read file content
                    foreach (string line in File.ReadLines(file.FullName))
                    {
                        Regex fileContainsCatalog = new Regex("CatalogFile");
                        // With DriverCat "foo", a line such as "CatalogFile = foo.cat" matches
                        // both patterns and the file is queued for removal.
                        Regex fileContainsCatalogInfo = new Regex(@"CatalogFile.*=.*" + driverCatalogFile + @"\.cat");

                        if (fileContainsCatalog.IsMatch(line) && fileContainsCatalogInfo.IsMatch(line))
                        {
                            session.Log("Found matching file: {0}", file.Name);
                            oemFileCollection.Add(file);
                        }
                    }
                }
                catch
                {
                    session.Log("Could not read {0}", file.FullName);
                }
            }

            // Every match is tried even after a failure, and a single failure makes the overall
            // result Failure.
            foreach (FileInfo matchedOemFile in oemFileCollection)
            {
                if (UninstallMatchedDriver(session, matchedOemFile) == ActionResult.Failure)
                {
                    result = ActionResult.Failure;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs pnputil /delete-driver on the oemN.inf name with /uninstall, so devices using the
        /// package are removed along with the package from the driver store.
        /// </summary>
        static ActionResult UninstallMatchedDriver(Session session, FileInfo matchedOemFile)
        {
            try
            {
                // The executable path is built from the Windows folder and wrapped in quotes so
                // that a path with spaces still launches.
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = string.Format("\"{0}\"", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pnputil.exe")),
                    Arguments = string.Format("/delete-driver {0} /uninstall", matchedOemFile.Name),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                var proc = Process.Start(info);

                // Async reads keep the redirected pipes drained so pnputil cannot stall on a full
                // buffer; with no handlers attached, the text is thrown away.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // Waits with no timeout, so a hung pnputil holds the installer here.
                proc.WaitForExit();
                // Exit codes asking for a reboot or reporting a service marked for deletion count
                // as success, because the package is still removed.
                if (proc.ExitCode != (int)PnputilReturnCode.Success &&
                    proc.ExitCode != (int)PnputilReturnCode.SuccessRebootRequired &&
                    proc.ExitCode != (int)PnputilReturnCode.SuccessRebootInitiated &&
                    proc.ExitCode != (int)PnputilReturnCode.ServiceMarkedForDelete)
                {
                    session.Log(string.Format("Execution of driver via pnputil failed for command {0} with error {1}", info.Arguments, proc.ExitCode));
                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                session.Log("Unable to launch extension removal process.");
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Installs the INF given by DriverInfPath in CustomActionData through pnputil /add-driver
        /// /install, and logs the exit code before checking it.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallDriver(Session session)
        {
            try
            {
                session.Log("Starting InstallDriver");
                Process proc = new Process();
                proc.StartInfo =  new ProcessStartInfo
                {
                    FileName = string.Format("\"{0}\"", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pnputil.exe")),
                    Arguments = string.Format("/add-driver {0} /install", session.CustomActionData["DriverInfPath"]),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                proc.WaitForExit();

                session.Log("Finished pnputil with exit code {0}", proc.ExitCode);
                if (
                    proc.ExitCode != (int)PnputilReturnCode.Success &&
                    proc.ExitCode != (int)PnputilReturnCode.SuccessRebootRequired &&
                    proc.ExitCode != (int)PnputilReturnCode.SuccessRebootInitiated &&
                    proc.ExitCode != (int)PnputilReturnCode.ServiceMarkedForDelete &&
                    proc.ExitCode != (int)PnputilReturnCode.ErrorNoMoreItems)
                {

                    session.Log(string.Format("Execution of driver via pnputil failed for {0} with error {1}", session.CustomActionData["DriverInfPath"], proc.ExitCode));
                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                session.Log("Unable to launch driver installation via pnputil.");
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }
    }
}
