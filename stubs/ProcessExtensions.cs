// Stand-in for the murrayju.ProcessExtensions library: here the service already runs as the signed-in user,
// so the program is started as a plain child process.
using System.Diagnostics;

namespace murrayju.ProcessExtensions
{
    public static class ProcessExtensions
    {
        public static bool StartProcessAsCurrentUser(string appPath, string cmdLine = null, string workDir = null, bool visible = true)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(appPath, cmdLine ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = !visible,
                WorkingDirectory = workDir ?? ""
            };
            Process.Start(startInfo).Dispose();
            return true;
        }
    }
}
