using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Permissions;
using SeldaVio;
using Renvetec.Core;

namespace Launcher
{
    static class Program
    {
        /// <summary>
        /// Lets corrupted-state exceptions such as access violations reach this handler so they are
        /// still logged.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ErrorLog.WriteEntry((Exception)e.ExceptionObject);

            if (System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Debugger.Break();
        }

        [STAThread]
        static void Main()
        {            
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Null when no install with an executable is found, in which case the calls below fail
            // and end up in the handler above.
            var utilities = FindLatestUtilities();
            var workingDir = Path.GetDirectoryName(utilities);

            var evidence = new System.Security.Policy.Evidence(AppDomain.CurrentDomain.Evidence);
            // The new domain's base directory is the install folder, so the utilities resolve
            // their own assemblies from there.
            var appDomain = AppDomain.CreateDomain("Dranetia Utilities", evidence, workingDir, "", false);

            // The first element is this launcher's own path, so it is dropped before passing
            // arguments on.
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            appDomain.ExecuteAssembly(utilities, args);
        }

        private static string FindLatestUtilities()
        {
            return AllUtilitiesPaths().FirstOrDefault();
        }

        private static IEnumerable<string> AllUtilitiesPaths()
        {
            var names = new[] { "QuaviZa.exe", "Utilities.exe" };
            // For each version both file names are tried in order, so within one version
            // QuaviZa.exe wins over Utilities.exe.
            return Configuration.FindAllUtilities() // Sorted highest version to lowest version...
                .SelectMany(install => names, (install, name) => new { install, name })
                .Select(e => new { e.install, e.name, path = Path.Combine(e.install.Directory, e.name) })
                .Where(e => File.Exists(e.path)) // First one that has a path that exists, is the latest version installed of the utilities.
                .Select(e => e.path);
        }
    }
}
