// Stand-in for the mantra.device.reg.aadhaar.service library. The iris device and the management and update
// servers are not rebuilt: the RD server answers with the device's state, and the policy is a local file.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using mantra.loger;

namespace mantra.device.reg.aadhaar.service
{
    public static class HostService
    {
        static readonly object sync = new object();
        static HttpListener listener;
        static bool lastPolicy;
        static volatile bool deviceReady;

        static string StubFolder
        {
            get { return Path.GetDirectoryName(typeof(HostService).Assembly.Location); }
        }

        static string DeviceState
        {
            get { return deviceReady ? "READY" : "NOTREADY"; }
        }

        public static void StartRDServer()
        {
            lock (sync)
            {
                if (listener != null)
                {
                    LogWriter.Write_EvdeVo("HostService.StartRDServer: already running");
                    return;
                }
                string port = Environment.GetEnvironmentVariable("AVDM_RD_PORT") ?? "11100";
                HttpListener started = new HttpListener();
                started.Prefixes.Add("http://127.0.0.1:" + port + "/");
                started.Start();
                listener = started;
                Thread th = new Thread(() => Serve(started));
                th.IsBackground = true;
                th.Start();
                LogWriter.Write_EvdeVo("HostService.StartRDServer: listening on port " + port);
            }
        }

        static void Serve(HttpListener server)
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try { context = server.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    byte[] body = Encoding.UTF8.GetBytes("<RDService status=\"" + DeviceState + "\"/>");
                    context.Response.ContentType = "text/xml";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    LogWriter.Write_EvdeVo("HostService.Serve: " + ex.Message);
                }
            }
        }

        public static void StopRDServer()
        {
            lock (sync)
            {
                if (listener == null)
                {
                    LogWriter.Write_EvdeVo("HostService.StopRDServer: not running");
                    return;
                }
                listener.Stop();
                listener.Close();
                listener = null;
                LogWriter.Write_EvdeVo("HostService.StopRDServer: stopped");
            }
        }

        public static bool GetPolicy()
        {
            string path = Environment.GetEnvironmentVariable("AVDM_POLICY") ?? Path.Combine(StubFolder, "policy.xml");
            lastPolicy = File.Exists(path) && new FileInfo(path).Length > 0;
            LogWriter.Write_EvdeVo("HostService.GetPolicy: " + path + (lastPolicy ? " found" : File.Exists(path) ? " is empty" : " is missing"));
            return lastPolicy;
        }

        public static void ReInitDevice()
        {
            deviceReady = lastPolicy;
            LogWriter.Write_EvdeVo("HostService.ReInitDevice: device " + DeviceState);
        }

        public static void ExecuteTimerCall(bool isStop)
        {
            LogWriter.Write_EvdeVo("HostService.ExecuteTimerCall(" + isStop + "): device " + DeviceState);
        }

        public static void AutoUpdate()
        {
            LogWriter.Write_EvdeVo("HostService.AutoUpdate: no update server is configured");
        }

        public static bool ValidateSigns()
        {
            foreach (string file in Directory.GetFiles(StubFolder, "*.dll"))
            {
                try { AssemblyName.GetAssemblyName(file); }
                catch (Exception ex)
                {
                    LogWriter.Write_EvdeVo("HostService.ValidateSigns: " + file + ": " + ex.Message);
                    return false;
                }
            }
            LogWriter.Write_EvdeVo("HostService.ValidateSigns: every assembly loads");
            return true;
        }
    }
}
