using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using UtilitiesBase;
using Xunit;

namespace QuaviZa.Tests
{
    /// <summary>
    /// The program as Main builds it, once for all tests: the bootstrapper over the install's
    /// module folder and the main window it hands out, shown and running its messages on a UI
    /// thread of its own. Tests act on the window through Run.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        private static ProgramFixture _instance;
        private readonly Thread _ui;

        public ProgramFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "out", "Application")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // A program in an AppDomain of its own may be given its modules elsewhere.
            ModulePath = (string)AppDomain.CurrentDomain.GetData("ModulePath") ?? Path.Combine(Directory.GetDirectories(Path.Combine(root, "out", "Application")).Single(), "Modules");

            Exception error = null;
            var shown = new ManualResetEvent(false);
            _ui = new Thread(() =>
            {
                try
                {
                    AppConfig.Init();
                    Bootstrapper = new Bootstrapper(ModulePath);
                    Bootstrapper.Initialize();
                    Window = (MainWindow)Bootstrapper.GetUtilities();
                    Window.Shown += (s, e) => shown.Set();
                }
                catch (Exception ex)
                {
                    error = ex;
                    shown.Set();
                    return;
                }
                Application.Run(Window);
                Bootstrapper.Dispose();
            }) { IsBackground = true };
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            shown.WaitOne();
            if (error != null) throw error;
            _instance = this;
        }

        public string ModulePath { get; private set; }
        public Bootstrapper Bootstrapper { get; private set; }
        public MainWindow Window { get; private set; }

        /// <summary>
        /// Runs on the UI thread and waits for it, as a click on the window would.
        /// </summary>
        public void Run(Action action)
        {
            Window.Invoke(action);
        }

        public T Run<T>(Func<T> function)
        {
            return (T)Window.Invoke(function);
        }

        /// <summary>
        /// Waits, while the window runs its messages, until the condition (read on the UI thread)
        /// holds; at most ten seconds.
        /// </summary>
        public static bool Pump(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!_instance.Run(condition) && DateTime.UtcNow < until)
                Thread.Sleep(50);
            return _instance.Run(condition);
        }

        public void Dispose()
        {
            Run(() => Window.Close());
            _ui.Join(10000);
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
