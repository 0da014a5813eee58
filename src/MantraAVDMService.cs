/*
 * Runs the device-manager Windows service. OnStart kills any running helper process, relaunches it
 * for the logged-on user, validates signatures, updates, starts the RD server and then the
 * policy-check chain, which in turn starts a one-minute timer chain. The two chains share
 * timerLock and the stopped flag with OnStop: once stopped is set under the lock, no tick can
 * create a new timer. Custom commands 121 and 122 stop the service or end the process.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace LanroRo
{
    partial class MantraAVDMService : ServiceBase
    {
        public MantraAVDMService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any exception is logged and OnStart still returns normally, so the service reports as
        /// running even when a step failed.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Reset first so a service started again after a stop can arm its timers.
                stopped = false;
                // Killed before the relaunch below, so only the newly started helper remains.
                this.KillPreviousProcess();
                this.StartDependentService();
                // Waits 5 seconds before the signature check.
                Thread.Sleep(5000);
                // If validation fails, OnStart returns early: the service keeps running, but no
                // server or timers are started.
                if (!mantra.device.reg.aadhaar.service.HostService.ValidateSigns()) { return; }
                mantra.device.reg.aadhaar.service.HostService.AutoUpdate();
                mantra.device.reg.aadhaar.service.HostService.StartRDServer();
                // Interval 0 runs the first policy check on a background thread, so OnStart is not
                // held up by its up to 30 seconds of retries.
                StartTimerPolicyCheck(0);
            }
            catch (Exception ex)
            {
                mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + ".ex: " + ex.ToString());
            }
            finally { GC.Collect(); }
        }
        /// <summary>
        /// Signals the final timer call and stops the server; then, even if that throws, blocks new
        /// timers and disposes the existing ones.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                try
                {
                    mantra.device.reg.aadhaar.service.HostService.ExecuteTimerCall(true);
                    mantra.device.reg.aadhaar.service.HostService.StopRDServer();
                }
                catch (Exception ex)
                {
                    mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + ".ex: " + ex.ToString());
                }
            }
            finally
            {
                // Set under the lock, so a tick about to re-arm either creates its timer before
                // this line and has it disposed just after, or sees stopped and creates none.
                lock (timerLock) stopped = true;
                StopTimer();
                StopTimerPolicyCheck();
                GC.Collect();
            }
        }
        /// <summary>
        /// Launches the helper from the service's own folder through StartProcessAsCurrentUser. The
        /// path and the outcome are logged, and a failure is logged by message only, not thrown.
        /// </summary>
        void StartDependentService()
        {
            try
            {
                string _AVDMUtilFilePath = Application.StartupPath + "\\MantraAVDMUtilIris.exe";
                mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + _AVDMUtilFilePath);
                murrayju.ProcessExtensions.ProcessExtensions.StartProcessAsCurrentUser(_AVDMUtilFilePath, null, null, true);
                mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "MantraAVDMUtilIris.exe Started");
            }
            catch (Exception Ex)
            {
                mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + Ex.Message);
            }
        }
        /// <summary>
        /// Handles the numeric codes from SvcCommand; 120 and unknown values do nothing.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            if (command == (int)SvcCommand.Stop)
            {
                this.Stop();
            }
            else if (command == (int)SvcCommand.Restart)
            {
                try
                {
                    // Ends the whole process with exit code 1 without running OnStop.
                    System.Environment.Exit(1);
                }
                catch (Exception ex)
                {

                }
            }
        }
        #region timer
        /// <summary>
        /// Same one-minute chain as in the installer, but the timer is created only under timerLock
        /// while stopped is false.
        /// </summary>
        void StartTimer(int _Interval = 0)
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
                        // Example: 1 is raised to 60000 ms, while a value such as 90000 would be
                        // kept.
                        int _ActInterval = _Interval <= _SecInt ? _SecInt : _Interval;
                        lock (timerLock)
                        {
                            if (!stopped)
                                timer = new System.Threading.Timer(new
                              System.Threading.TimerCallback(timer_Tick), null, _ActInterval, _ActInterval);
                        }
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
        /// Disposes the current one-minute timer; a null field is caught and ignored.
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
        /// Runs ExecuteTimerCall(false) on a new background thread so the callback returns at once;
        /// runs may overlap if one takes over a minute.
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
        #region TimerPolicyCheck
        /// <summary>
        /// 0 runs one check now and then starts the one-minute chain. Other values arm a timer of
        /// at least 15 minutes unless the service has stopped.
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
                    int _ActInterval = _Interval <= _SecInt ? _SecInt : _Interval;
                    lock (timerLock)
                    {
                        if (!stopped)
                            timerPolicyCheck = new System.Threading.Timer(new
                          System.Threading.TimerCallback(TimerPolicyCheck_Tick), null, _ActInterval, _ActInterval);
                    }
                }
            }
            catch (Exception ex)
            {
                mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + ".ex: " + ex.ToString());
            }
        }
        /// <summary>
        /// Disposes its timer and retries GetPolicy with up to three 10-second waits, making four
        /// calls if every one fails. It then calls ReInitDevice and re-arms at 15 minutes in the
        /// finally block; after OnStop the re-arm creates no timer.
        /// </summary>
        private void TimerPolicyCheck_Tick(object state)
        {
            try
            {
                try
                {
                    // On the first run, from StartTimerPolicyCheck(0), the field is null; the
                    // exception is swallowed in StopTimerPolicyCheck.
                    StopTimerPolicyCheck();
                    int tryCnt = 0;
                    while (!mantra.device.reg.aadhaar.service.HostService.GetPolicy() && tryCnt < 3)
                    {
                        tryCnt++;
                        try
                        {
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
                    // Called after the loop whether or not the policy was obtained.
                    mantra.device.reg.aadhaar.service.HostService.ReInitDevice();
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
        /// Disposes the policy timer; a null field is ignored.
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
        /// <summary>
        /// Kills every process whose name, without extension, equals the helper's name, compared
        /// case-sensitively. The try wraps the whole loop, so one Kill that throws leaves later
        /// matches running.
        /// </summary>
        private void KillPreviousProcess()
        {
            try
            {
                foreach (Process proc in System.Diagnostics.Process.GetProcesses())
                {
                    if (proc.ProcessName == "MantraAVDMUtilIris")
                    {
                        proc.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                mantra.loger.LogWriter.Write_EvdeVo(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + ".ex: " + ex.ToString());
            }
        }
    }
    /// <summary>
    /// Codes compared in OnCustomCommand; Start is defined but not acted on there.
    /// </summary>
    enum SvcCommand : int
    {
        Start = 120,
        Stop = 121,
        Restart = 122
    }
}
