// Example host of the NETFrameworkInstaller custom action: it does the part InstallUtil or an MSI
// does (Mono's installutil passes no parameters). It fills the install context from its command
// line, /RequireVersion=4804084 /NETInstaller=ndp48.exe [/assemblyPath=...], and runs Install.
// assemblyPath defaults to the installer DLL, so the setup is looked for in DotNet beside it.
namespace NETFrameworkInstaller.Example
{
    using System;
    using System.Collections;
    using System.Configuration.Install;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            var installer = new NETFrameworkInstaller { Context = new InstallContext() };
            installer.Context.Parameters["assemblyPath"] = typeof(NETFrameworkInstaller).Assembly.Location;
            foreach (string arg in args)
            {
                string[] pair = arg.TrimStart('/', '-').Split(new[] { '=' }, 2);
                installer.Context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }

            try
            {
                installer.Install(new Hashtable());
                return 0;
            }
            catch (InstallException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
