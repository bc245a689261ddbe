/*
 * Runs NETFrameworkInstaller.Install in a throwaway temp folder that has a DotNet subfolder,
 * passing the RequireVersion, assemblyPath and NETInstaller parameters through the install
 * context. One test checks that a setup script in DotNet is started when the installed version is
 * below the required one, by waiting for the mark file the script creates. The others check that
 * nothing starts when the installed version is not below, and that a missing RequireVersion fails.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace NETFrameworkInstaller.Tests
{
    // Under Mono there is no registry key, so the installed version reads 0.
    public class NETFrameworkInstallerTests : IDisposable
    {
        /// <summary>
        /// A random name keeps test runs apart, and Dispose deletes the folder with everything in
        /// it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public NETFrameworkInstallerTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "DotNet"));
        }

        public void Dispose() => Directory.Delete(dir, true);

        private void Install(string requireVersion, string netInstaller)
        {
            var installer = new NETFrameworkInstaller { Context = new InstallContext() };
            if (requireVersion != null)
                installer.Context.Parameters["RequireVersion"] = requireVersion;
            // The setup is found in the DotNet folder beside this assembly path, so the path
            // points into the temp folder.
            installer.Context.Parameters["assemblyPath"] = Path.Combine(dir, "NETFrameworkInstaller.dll");
            installer.Context.Parameters["NETInstaller"] = netInstaller;
            installer.Install(new Hashtable());
        }

        [Fact]
        public void SetupInDotNetFolderStartsWhenInstalledVersionIsBelow()
        {
            string setup = Path.Combine(dir, "DotNet", "setup.sh"), mark = Path.Combine(dir, "mark");
            File.WriteAllText(setup, "#!/bin/sh\ntouch '" + mark + "'\n");
            // The script must be executable before Process.Start can run it.
            Process.Start("chmod", "+x " + setup).WaitForExit();

            Install("4804084", "setup.sh");

            // Polls up to 100 times at 100 ms, about ten seconds, in case the setup runs after
            // Install has returned.
            for (int i = 0; i < 100 && !File.Exists(mark); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(mark));
        }

        [Fact]
        public void SetupIsNotStartedWhenInstalledVersionIsNotBelow()
        {
            // Starting a missing setup would throw, so returning normally proves nothing was started.
            Install("0", "missing.sh");
        }

        [Fact]
        public void MissingRequireVersionFails()
        {
            // Without RequireVersion the install fails with InstallException before any setup is
            // started.
            Assert.Throws<InstallException>(() => Install(null, "missing.sh"));
        }
    }
}
