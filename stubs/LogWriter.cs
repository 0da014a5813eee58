// Stand-in for the mantra.loger library: writes the log the way MantraAVDMInstaller.WriteLog does.
using System;
using System.IO;

namespace mantra.loger
{
    public static class LogWriter
    {
        public static void Write_EvdeVo(string log)
        {
            try
            {
                string sPath = System.IO.Path.GetTempPath().EndsWith("/") ? Path.GetTempPath() : Path.GetTempPath() + "/";
                sPath = sPath + "EvdeVo";

                string filename = "/" + DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                if (!System.IO.Directory.Exists(sPath))
                {
                    System.IO.Directory.CreateDirectory(sPath);
                }
                System.IO.File.AppendAllText(sPath + filename,
                  Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch { }
        }
    }
}
