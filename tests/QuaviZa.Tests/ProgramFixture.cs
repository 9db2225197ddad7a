using System;
using System.IO;
using System.Linq;
using UtilitiesBase;
using Xunit;

namespace QuaviZa.Tests
{
    /// <summary>
    /// The program as Main builds it, once for all tests: the bootstrapper over the install's
    /// module folder, and the main window it hands out.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        public ProgramFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "out", "Application")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            ModulePath = Path.Combine(Directory.GetDirectories(Path.Combine(root, "out", "Application")).Single(), "Modules");

            AppConfig.Init();
            Bootstrapper = new Bootstrapper(ModulePath);
            Bootstrapper.Initialize();
            Window = (MainWindow)Bootstrapper.GetUtilities();
        }

        public string ModulePath { get; private set; }
        public Bootstrapper Bootstrapper { get; private set; }
        public MainWindow Window { get; private set; }

        public void Dispose()
        {
            Window.Dispose();
            Bootstrapper.Dispose();
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
