/*
 * Builds a fake MIS100V2 install folder under a unique temporary root, plus two crd key folders,
 * then runs the installer's non-public uninstall hooks by reflection. It expects every seeded file
 * except keep.txt to be deleted and both key folders to be gone, and it polls first because the
 * deletions may finish after the hooks return. The finally block removes the temporary root and
 * the parents of the key folders.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace LanroRo.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void UninstallDeletesDeviceFilesAndKeyFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "avdm-" + Guid.NewGuid().ToString("N"));
            string installFolder = Path.Combine(root, "Mantra", "RDService", "MIS100V2");
            Directory.CreateDirectory(installFolder);
            foreach (string name in new[] { "mabis.dll", "Config.xml", "LanroRo.InstallLog", "wrappercv.dll", "keep.txt" })
                File.WriteAllText(Path.Combine(installFolder, name), "x");
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // These folders sit in the machine's real common application data folder, not under
            // root, so cleanup deletes their parent folders MantraMIS100V2 and MantraIris
            // outright.
            string[] keyFolders = { Path.Combine(common, "MantraMIS100V2", "crd"), Path.Combine(common, "MantraIris", "crd") };
            foreach (string folder in keyFolders)
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "key"), "x");
            // This process-wide variable is never restored, and the assertions only hold if the
            // uninstall builds its folder from it as root/Mantra/RDService/MIS100V2.
            Environment.SetEnvironmentVariable("ProgramW6432", root);
            try
            {
                MantraAVDMInstaller installer = new MantraAVDMInstaller();
                // Each hook gets an empty Hashtable, OnBeforeUninstall first; an exception thrown
                // inside a hook surfaces as a TargetInvocationException and fails the test.
                foreach (string method in new[] { "OnBeforeUninstall", "OnAfterUninstall" })
                    typeof(MantraAVDMInstaller).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, new object[] { new Hashtable() });
                // Polls while more than one file remains, up to 100 times at 100 ms (about 10
                // seconds), stopping as soon as only one file is left.
                for (int i = 0; i < 100 && Directory.GetFiles(installFolder).Length > 1; i++) Thread.Sleep(100);

                Assert.Equal(new[] { "keep.txt" }, Directory.GetFiles(installFolder).Select(Path.GetFileName));
                Assert.All(keyFolders, folder => Assert.False(Directory.Exists(folder)));
            }
            finally
            {
                Directory.Delete(root, true);
                foreach (string folder in keyFolders)
                    if (Directory.Exists(Path.GetDirectoryName(folder))) Directory.Delete(Path.GetDirectoryName(folder), true);
            }
        }
    }
}
