/*
 * Checks that the shared program's bootstrapper joins the pieces it builds. Every concrete,
 * non-nested device action in the two assemblies that the current user may see is tied to the main
 * window, under a parent of its declared type. Modules come with DeviceTree first, and a known
 * startup task is registered. A sub-action with no parent type takes its parent's window only
 * while it is added.
 */
using System;
using System.Linq;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using Xunit;

namespace QuaviZa.Tests
{
    [Collection("Program")]
    public class BootstrapperTests
    {
        private readonly ProgramFixture _program;

        public BootstrapperTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void EveryActionModuleAndStartupTaskIsCreatedAndJoined()
        {
            var window = _program.Window;
            var kernel = _program.Bootstrapper.Kernel;
            var authorization = kernel.Get<IAuthorization>();
            // Declared as null first so the lambda can call itself for the parent's action.
            Func<IDeviceAction, bool> shown = null;
            // An action is shown only if its own internal and admin flags pass for this login and,
            // recursively, its parent action is shown too.
            shown = a => (!a.InternalOnly || authorization.InternalVersion) && (!a.RequiresAdmin || authorization.IsAdmin)
                         && (a.ParentActionType == null || shown((IDeviceAction)kernel.Get(a.ParentActionType)));
            var actionTypes = new[] { typeof(UpdateAgent).Assembly, typeof(MainWindow).Assembly }
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(IDeviceAction).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && !t.IsNested);
            foreach (var type in actionTypes)
            {
                var action = (IDeviceAction)kernel.Get(type);
                // Hidden actions need not be joined to the window, so they are not checked.
                if (!shown(action))
                    continue;
                Assert.True(window == action.MainWindow, type.Name + " is not joined to the window");
                if (action.ParentActionType != null)
                    Assert.IsType(action.ParentActionType, action.ParentAction);
            }
            Assert.NotNull(window.GetAction<GoToDeviceAction>());
            Assert.Contains(window.GetAction(typeof(ScpActions)).SubActions, a => a is ScpFilesToAction);

            // DeviceTree must come first among the modules.
            Assert.Same(window.GetModule<DeviceTree>(), window.Modules.First());
            Assert.All(window.Modules, m => Assert.Same(window, m.MainWindow));

            Assert.Contains(_program.Bootstrapper.Kernel.GetAll<IUtilitiesStartupTask>(), t => t.GetType().Name == "MigrateSettingsXmlToSettingsIni");
        }

        [Fact]
        public void ASubActionWithoutParentTypeTakesItsParentsWindowUntilRemoved()
        {
            var parent = new SshInto(null) { MainWindow = _program.Window };
            var sub = new TraceRoute(null);
            // TraceRoute has no parent type of its own, so adding it gives it the parent's window
            // and the first item under the parent's menu.
            parent.AddSubAction(sub);
            Assert.Same(_program.Window, sub.MainWindow);
            Assert.Equal("Trace Route", parent.GetMenuItem().MenuItems[0].Text);

            // Removing the sub-action clears its parent.
            parent.RemoveSubAction(sub);
            Assert.Null(sub.ParentAction);
        }
    }
}
