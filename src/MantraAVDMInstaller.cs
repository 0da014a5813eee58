/*
 * Registers the device-manager Windows service during setup and runs its setup and cleanup steps.
 * The designer half configures a LocalSystem, automatic-start service with three dependencies, and
 * RunInstaller(true) lets the install tooling find this class. After install, the service is
 * started and a machine-wide Run entry is written for the helper executable. An extra DACL entry
 * is added to the service, and the installer process itself starts the RD server plus the
 * policy-check and one-minute timer chain. Uninstall has two steps: key folders are deleted before
 * removal, then a separate thread stops the service and deletes known files from the install
 * folder.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace LanroRo
{
    [RunInstaller(true)]
    public partial class MantraAVDMInstaller : Installer
    {
        public MantraAVDMInstaller()
        {
            // Creates the two child installers and hooks the AfterInstall, BeforeUninstall and
            // AfterUninstall handlers; without this call the service is never registered.
            InitializeComponent();
        }

        /// <summary>
        /// Runs once the service is registered. The order matters: the service must exist before it
        /// can be started and before its security descriptor can be opened by name.
        /// </summary>
        private void MantraAVDMInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (ServiceController sc = new ServiceController(this.siAVDMInstaller.ServiceName))
            {
                // Start only requests the start and returns without waiting for the Running state;
                // an exception here is not caught and propagates out of AfterInstall.
                sc.Start();
            }

            this.ConfigureDependentService(true);
            this.SetServicePermissions(this.siAVDMInstaller.ServiceName);

            // Turns off the Windows Forms cross-thread check for the whole process, so control
            // access from the worker threads started below raises no InvalidOperationException.
            Control.CheckForIllegalCrossThreadCalls = false;
            // Starts the RD server inside the installer process as well as in the service. It and
            // the timer chain run on background threads and thread-pool timers, so they last only
            // as long as this process.
            mantra.device.reg.aadhaar.service.HostService.StartRDServer();
            // Interval 0 runs the policy check at once on a background thread and then starts the
            // one-minute timer chain.
            this.StartTimerPolicyCheck(0);
        }

        /// <summary>
        /// Called before the service is removed; any failure is swallowed so the uninstall
        /// continues.
        /// </summary>
        private void MantraAVDMInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                RemoveDeviceKey();
            }
            catch { }
        }

        /// <summary>
        /// Runs the file cleanup on a new thread so this handler returns at once. IsBackground is
        /// left false, so the process stays alive until the cleanup finishes.
        /// </summary>
        private void MantraAVDMInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                new Thread(RemoveDllsAfterUnInstall).Start();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Adds a value to the machine-wide Run key so the helper executable starts at every user
        /// logon; the path comes from the folder of this assembly.
        /// </summary>
        private void ConfigureDependentService(bool isInstall)
        {
            string _AVDMUtilFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MantraAVDMUtilIris.exe");
            using (Microsoft.Win32.RegistryKey runKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                // The path is wrapped in quotes so a folder with spaces is read as one command; an
                // existing value of the same name is overwritten.
                runKey.SetValue("MantraAVDMUtilIris", "\"" + _AVDMUtilFilePath + "\"");
            }
        }

        /// <summary>
        /// Appends one timestamped line to an hourly log file in a folder under the temp path.
        /// Every exception is swallowed, so logging never throws into callers.
        /// </summary>
        public void WriteLog(string log)
        {
            try
            {
                // GetTempPath normally ends with a backslash, so a forward slash is appended as
                // well; Windows accepts the mixed separators.
                string sPath = System.IO.Path.GetTempPath().EndsWith("/") ? Path.GetTempPath() : Path.GetTempPath() + "/";
                sPath = sPath + "EvdeVo";

                // The name changes every hour: the yyyyMMddHH format gives ten digits plus .txt,
                // so each clock hour gets its own file.
                string filename = "/" + DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                if (!System.IO.Directory.Exists(sPath))
                {
                    System.IO.Directory.CreateDirectory(sPath);
                }
                // The newline comes first, so each entry starts on a fresh line and the file
                // begins with an empty line. Timestamps carry milliseconds, and a tab separates
                // them from the text.
                System.IO.File.AppendAllText(sPath + filename,
                  Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch { }
        }
        /// <summary>
        /// Deletes both key folders recursively. Each delete has its own try, so a missing or
        /// locked first folder does not stop the second, and each failure is logged rather than
        /// thrown.
        /// </summary>
        private void RemoveDeviceKey()
        {
            try { System.IO.Directory.Delete(GetKeyDir(), true); }
            catch (Exception ex) { WriteLog("RemoveDeviceKey: " + ex.ToString()); }
            try { System.IO.Directory.Delete(GetKeyDirPrevious(), true); }
            catch (Exception ex) { WriteLog("RemoveDeviceKeyPrevious: " + ex.ToString()); }
        }
        /// <summary>
        /// Current key folder under CommonApplicationData; GetKeyDirPrevious gives the older folder
        /// name, and both are removed on uninstall.
        /// </summary>
        private string GetKeyDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MantraMIS100V2\\crd";
        }
        private string GetKeyDirPrevious()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MantraIris\\crd";
        }
        #region TimerPolicyCheck
        /// <summary>
        /// Arms the policy check. With 0 it runs one check immediately on a background thread and
        /// then starts the one-minute timer chain. Any other value creates a timer whose due time
        /// and period are at least 15 minutes.
        /// </summary>
        void StartTimerPolicyCheck(int _Interval = 0)
        {
            try
            {
                if (_Interval == 0)
                {
                    Thread th = new Thread(() =>
                    {
                        TimerPolicyCheck_Tick(null);
                        StartTimer(0);
                    });
                    th.IsBackground = true;
                    th.Start();
                }
                else
                {
                    int _SecInt = 900000;/*15-Min*/
                    // Values at or below 900000 are raised to it: the value 1 passed by the tick
                    // handlers gives 900000 ms, or 15 minutes, while 1200000 would be kept.
                    int _ActInterval = _Interval <= _SecInt ? _SecInt : _Interval;
                    // The field is simply replaced here; the previous timer is disposed by the
                    // tick handler before it re-arms.
                    timerPolicyCheck = new System.Threading.Timer(new
                  System.Threading.TimerCallback(TimerPolicyCheck_Tick), null, _ActInterval, _ActInterval);
                }
            }
            catch (Exception ex)
            {
                mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + ".ex: " + ex.ToString());
            }
        }
        /// <summary>
        /// Fetches the policy with retries, reinitialises the device, and always re-arms itself.
        /// The timer is disposed first, so a slow check cannot overlap the next tick. The finally
        /// block creates a fresh 15-minute timer even if the check throws.
        /// </summary>
        private void TimerPolicyCheck_Tick(object state)
        {
            try
            {
                try
                {
                    // On the very first run the field is still null; the resulting exception is
                    // swallowed inside StopTimerPolicyCheck.
                    StopTimerPolicyCheck();
                    int tryCnt = 0;
                    // GetPolicy is called before tryCnt is tested, so a policy that keeps failing
                    // is requested four times with three 10-second waits: the tries at tryCnt 0, 1
                    // and 2 each sleep, and the fourth failure ends the loop with tryCnt at 3.
                    while (!mantra.device.reg.aadhaar.service.HostService.GetPolicy() && tryCnt < 3)
                    {
                        tryCnt++;
                        try
                        {
                            // Pumps pending Windows messages on this thread around the wait.
                            // Exceptions from the pump or the sleep are swallowed, so the retry
                            // count still advances.
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            // Blocks this thread for 10 seconds between policy requests.
                            Thread.Sleep(10000);
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                            Application.DoEvents();
                        }
                        catch { }
                    }
                    // Runs whether or not GetPolicy finally succeeded.
                    mantra.device.reg.aadhaar.service.HostService.ReInitDevice();
                }
                catch (Exception ex)
                {
                    mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + ".ex: " + ex.ToString());
                }
            }
            finally
            {
                // Re-arms with 1, which is raised to the 15-minute minimum.
                this.StartTimerPolicyCheck(1);
            }
        }
        /// <summary>
        /// Disposes the policy timer and re-arms it at 15 minutes without running a check, so the
        /// next check moves to a full interval from now.
        /// </summary>
        private void timerCapture_Tick(object state)
        {
            try
            {
                try
                {
                    StopTimerPolicyCheck();
                }
                catch (Exception ex)
                {
                    mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + ".ex: " + ex.ToString());
                }
            }
            finally
            {
                this.StartTimerPolicyCheck(1);
            }
        }
        /// <summary>
        /// Disposes the current policy timer; a null field throws inside the try and is ignored.
        /// </summary>
        void StopTimerPolicyCheck()
        {
            try
            {
                timerPolicyCheck.Dispose();
            }
            catch { }
        }
        #endregion  
        #region timer
        /// <summary>
        /// Arms the one-minute chain. With 0 it runs one tick at once on a background thread and
        /// then calls itself with 1. Other values create a periodic timer of at least 60000 ms.
        /// </summary>
        private void StartTimer(int _Interval = 0)
        {
            try
            {
                try
                {
                    if (_Interval == 0)
                    {
                        Thread th = new Thread(() =>
                        {
                            timer_Tick(null);
                            StartTimer(1);

                        });
                        th.IsBackground = true;
                        th.Start();
                    }
                    else
                    {
                        int _SecInt = 60000;/*1-Min*/
                        // Example: 1 becomes 60000 ms, so the timer first fires one minute after
                        // creation and then every minute.
                        int _ActInterval = _Interval <= _SecInt ? _SecInt : _Interval;
                        timer = new System.Threading.Timer(new
                      System.Threading.TimerCallback(timer_Tick), null, _ActInterval, _ActInterval);
                    }
                }
                catch (Exception ex)
                {
                    mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + ".ex: " + ex.ToString());
                }
            }
            finally
            {
                GC.Collect();
            }
        }
        /// <summary>
        /// Disposes the one-minute timer; a null field is caught and ignored.
        /// </summary>
        private void StopTimer()
        {
            try
            {
                try
                {
                    timer.Dispose();
                }
                catch (Exception ex)
                {

                }
            }
            finally
            {
                GC.Collect();
            }
        }
        /// <summary>
        /// Hands the periodic work to a new background thread so the timer callback returns at
        /// once. Runs of ExecuteTimerCall(false) can therefore overlap if one takes longer than a
        /// minute.
        /// </summary>
        private void timer_Tick(object state)
        {
            try
            {
                try
                {
                    Thread th = new Thread(() =>
                    {
                        mantra.device.reg.aadhaar.service.HostService.ExecuteTimerCall(false);
                    });
                    th.IsBackground = true;
                    th.Start();
                }
                catch (Exception ex)
                {
                    mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + ".ex: " + ex.ToString());
                }
            }
            finally
            {
                GC.Collect();
            }
        }
        #endregion  
        #region SetServicePermissions
        /// <summary>
        /// Adds an allow entry for Everyone to the service's discretionary ACL and keeps the
        /// existing entries. Any failure, including a missing service, ends the method silently.
        /// </summary>
        public void SetServicePermissions(string service)
        {
            ServiceController sc = null;
            SafeHandle serviceHandle = null;
            try
            {
                sc = new ServiceController(service, ".");
                // Reading Status makes the controller look up the service, so a missing service
                // throws here and is caught below.
                ServiceControllerStatus status = sc.Status;
                serviceHandle = sc.ServiceHandle;

                byte[] psd = new byte[0];
                uint bufSizeNeeded;

                // The first call, with an empty buffer, only learns the required size in
                // bufSizeNeeded.
                bool ok = QueryServiceObjectSecurity(serviceHandle, SecurityInfos.DiscretionaryAcl, psd, 0, out bufSizeNeeded);

                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    // Error 0 is accepted as well as 122, and both lead to the second, sized call;
                    // any other error leaves the service unchanged.
                    if (err == 122 || err == 0) // ERROR_INSUFFICIENT_BUFFER
                    {
                        // expected; now we know bufsize
                        psd = new byte[bufSizeNeeded];
                        ok = QueryServiceObjectSecurity(serviceHandle, SecurityInfos.DiscretionaryAcl, psd, bufSizeNeeded, out bufSizeNeeded);
                    }
                    else
                    {
                        return;
                    }
                }

                if (!ok)
                    return;

                // The buffer holds the descriptor in self-relative form, read from offset 0.
                RawSecurityDescriptor ss = new RawSecurityDescriptor(psd, 0);
                RawAcl dacl = ss.DiscretionaryAcl;
                // Wraps the raw ACL in a non-container, non-directory DiscretionaryAcl so
                // AddAccess can be used on it.
                DiscretionaryAcl newDacl = new DiscretionaryAcl(false, false, dacl);
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // Grants mask 245 to the world SID with no inheritance or propagation flags.
                newDacl.AddAccess(AccessControlType.Allow, everyone, 245, InheritanceFlags.None, PropagationFlags.None);

                byte[] temp = new byte[newDacl.BinaryLength];
                newDacl.GetBinaryForm(temp, 0);
                // Round-trips through bytes because the descriptor takes a RawAcl, not a
                // DiscretionaryAcl.
                ss.DiscretionaryAcl = new RawAcl(temp, 0);

                byte[] output = new byte[ss.BinaryLength];
                ss.GetBinaryForm(output, 0);

                // Only the DACL part of output is applied, because only DiscretionaryAcl is passed
                // as the security information.
                ok = SetServiceObjectSecurity(serviceHandle, SecurityInfos.DiscretionaryAcl, output);

                if (!ok)
                {
                    return;
                }
            }
            catch
            {

            }
            finally
            {
                // The handle from ServiceHandle is disposed before the controller that produced
                // it.
                if (serviceHandle != null) serviceHandle.Dispose();
                if (sc != null) sc.Dispose();
            }
        }
        /// <summary>
        /// Overload taking a raw handle and a fixed SECURITY_DESCRIPTOR header;
        /// SetServicePermissions uses the SafeHandle overload below.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceObjectSecurity(IntPtr serviceHandle, SecurityInfos secInfo, ref SECURITY_DESCRIPTOR lpSecDesrBuf, uint bufSize, out uint bufSizeNeeded);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceObjectSecurity(SafeHandle serviceHandle, SecurityInfos secInfo, byte[] lpSecDesrBuf, uint bufSize, out uint bufSizeNeeded);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceObjectSecurity(SafeHandle serviceHandle, SecurityInfos secInfos, byte[] lpSecDesrBuf);

        /// <summary>
        /// Sequential layout, so the fields marshal in declared order to match the native header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_DESCRIPTOR
        {
            public byte revision;
            public byte size;
            public short control;
            public IntPtr owner;
            public IntPtr group;
            public IntPtr sacl;
            public IntPtr dacl;
        }
        #endregion  
        /// <summary>
        /// Stops the service, then deletes known runtime files from the install folder. Runs on its
        /// own thread after uninstall, and every error is logged, never thrown.
        /// </summary>
        void RemoveDllsAfterUnInstall()
        {
            try
            {
                // ExpandEnvironmentVariables leaves an unset variable as literal text, and
                // GetFiles below then fails into the outer catch.
                string _DestPath = System.Environment.ExpandEnvironmentVariables("%ProgramW6432%") + "\\Mantra\\RDService\\MIS100V2";
                try
                {
                    using (ServiceController sc = new ServiceController(this.siAVDMInstaller.ServiceName))
                    {
                        // A stop failure, such as an already stopped or removed service, is
                        // ignored.
                        sc.Stop();
                    }
                }
                catch (Exception ex)
                {
                }
                // Stop does not wait for the Stopped state, so this half-second pause comes before
                // the files are deleted.
                Thread.Sleep(500);
                // Only files directly in the folder are listed; subfolders are not searched.
                string[] _Files = Directory.GetFiles(_DestPath);
                foreach (string _File in _Files)
                {
                    try
                    {
                        // Matches by substring of the lowercased full path, so a file such as
                        // old_config.xml also matches config.xml. A failed delete is logged and
                        // the loop moves on.
                        if (_File.ToLower().Contains("iris_engine_v3.dll")
                           || _File.ToLower().Contains("iris_image_record.dll")
                           || _File.ToLower().Contains("mabis.dll")
                           || _File.ToLower().Contains("midiris_auth_core.dll")
                           || _File.ToLower().Contains("mr014_mis100v2_windows_auth_ipl.dll")
                           || _File.ToLower().Contains("config.xml")
                           || _File.ToLower().Contains("lanroro.installlog")
                           || _File.ToLower().Contains("onnx_ssd.dll")
                           || _File.ToLower().Contains("onnxruntime.dll")
                           || _File.ToLower().Contains("marvis_auth_core.dll")
                           || _File.ToLower().Contains("mssd.dll")
                           || _File.ToLower().Contains("wrappercv.dll"))
                            File.Delete(_File);
                    }
                    catch (Exception ex) { WriteLog("RemoveDllsAfterUnInstall: exd delete : " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                this.WriteLog("RemoveDllsAfterUnInstall: ex : " + ex.Message);
            }
        }
    }
}
