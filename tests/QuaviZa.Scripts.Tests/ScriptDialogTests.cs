/*
 * Drives the advanced script dialog through its variable and output forms without a person. Each
 * test queues answers on a User and then calls the dialog's Show...Dialog methods. A timer on the
 * same UI thread fills and closes each modal form that appears, and it counts the error boxes.
 * WithDialog builds the dialog on an STA thread of its own and rethrows anything that thread
 * raised, so failures reach xUnit. The assertions compare the dialog's CurrentVariables and
 * CurrentOutput with the Script it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using UtilitiesBase;
using Xunit;

namespace QuaviZa.Scripts.Tests
{
    public class ScriptDialogTests
    {
        /// <summary>
        /// The dialog open on a UI thread of its own over a script holding one output file; the
        /// body runs there, with the user's answers to each modal form given in turn.
        /// </summary>
        private static void WithDialog(Action<AdvancedScriptDialog, Script, User> body)
        {
            // Set on the UI thread and read only after Join, so the thread's failure is reported
            // on the test thread.
            Exception error = null;
            // Windows Forms needs an STA thread, and the dialog, the User and its timer are all
            // made on this one, so the timer's ticks run here while a modal form runs its message
            // loop.
            var ui = new Thread(() =>
            {
                try
                {
                    var script = new Script { Name = "collect" };
                    // The one output the dialog starts with; the refused-entry test sends its path
                    // again as a duplicate.
                    script.AddOutput(new ScriptOutput { RemotePath = "/tmp/a.log" });
                    using (var dialog = new AdvancedScriptDialog { Script = script, CanEdit = true })
                    {
                        dialog.Show();
                        // The User is created here, on the UI thread, because a Windows Forms
                        // timer ticks on the thread that created it.
                        body(dialog, script, new User());
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive if the dialog hangs past
            // the wait.
            ui.IsBackground = true;
            ui.Start();
            // Waits at most 60 s; on time-out the test fails before any captured error is looked
            // at.
            Assert.True(ui.Join(60000), "the dialog did not finish");
            // The UI thread's exception is kept as InnerException with its own stack trace.
            if (error != null) throw new Exception("On the UI thread", error);
        }

        [Fact]
        public void Dialog_AddsAndEditsVariablesAndOutputs_OnCopiesOfTheScriptsLists()
        {
            WithDialog((dialog, script, user) =>
            {
                // Answers are queued before each call, so the timer finds one when the form opens;
                // they are taken in order, one per form.
                user.Answer<ScriptVariableForm>(f =>
                {
                    f.VariableName = "PORT";
                    f.Prompt = "Which port?";
                    f.Global = true;
                    f.UsesEnumeration = true;
                    f.Enumeration = new Dictionary<string, string> { { "22", "ssh" }, { "80", "web" } };
                });
                // A new ScriptVariable adds an entry; passing the listed one in the next call
                // edits it.
                dialog.ShowScriptVariableDialog(new ScriptVariable());
                // Editing keeps the shown values: only the prompt changes.
                user.Answer<ScriptVariableForm>(f => f.Prompt = "Port?");
                dialog.ShowScriptVariableDialog(dialog.CurrentVariables.Single());

                user.Answer<ScriptOutputForm>(f => { f.RemotePath = "/tmp/b.log"; f.DeleteFile = true; });
                dialog.ShowScriptOutputDialog(new ScriptOutput());
                user.Answer<ScriptOutputForm>(f => f.DeleteFile = true);
                // Edits the starting output /tmp/a.log, so after this both outputs carry Delete
                // true.
                dialog.ShowScriptOutputDialog(dialog.CurrentOutput[0]);

                var port = Assert.Single(dialog.CurrentVariables);
                Assert.Equal(new object[] { "PORT", "Port?", true, true }, new object[] { port.Name, port.Prompt, port.Global, port.UsesEnumeration });
                Assert.Equal("22=ssh 80=web", string.Join(" ", port.Enumeration.Select(p => p.Key + "=" + p.Value)));
                Assert.Equal(new[] { "/tmp/a.log True", "/tmp/b.log True" }, dialog.CurrentOutput.Select(o => o.RemotePath + " " + o.Delete));
                // The script keeps no variable, and its one output keeps Delete false, so the
                // dialog edited copies of the script's lists.
                Assert.Empty(script.Variables);
                Assert.False(Assert.Single(script.Output).Delete);
                // No error box appeared, so every answer was accepted on the first try.
                Assert.Equal(0, user.Errors);
            });
        }

        [Fact]
        public void RefusedEntries_ShowAnErrorAndAskAgain_AndCancelChangesNothing()
        {
            WithDialog((dialog, script, user) =>
            {
                // HOST is added first so that it can be refused below as a duplicate.
                user.Answer<ScriptVariableForm>(f => f.VariableName = "HOST");
                dialog.ShowScriptVariableDialog(new ScriptVariable());

                // No name; a name already listed; a value list without values; then Cancel.
                user.Answer<ScriptVariableForm>(f => f.VariableName = "");
                user.Answer<ScriptVariableForm>(f => f.VariableName = "HOST");
                user.Answer<ScriptVariableForm>(f => { f.VariableName = "MODE"; f.UsesEnumeration = true; });
                user.Answer<ScriptVariableForm>(null);
                // One call takes all four answers: each refused OK brings an error box, which the
                // User counts and closes, and then the form again until Cancel.
                dialog.ShowScriptVariableDialog(new ScriptVariable());

                // No path; a path already listed; then Cancel.
                user.Answer<ScriptOutputForm>(f => f.RemotePath = "");
                user.Answer<ScriptOutputForm>(f => f.RemotePath = "/tmp/a.log");
                user.Answer<ScriptOutputForm>(null);
                dialog.ShowScriptOutputDialog(new ScriptOutput());

                // Five refusals: empty name, duplicate HOST, value list without values, empty
                // path, duplicate /tmp/a.log.
                Assert.Equal(5, user.Errors);
                // After Cancel, the lists hold only HOST and the starting output.
                Assert.Equal("HOST", Assert.Single(dialog.CurrentVariables).Name);
                Assert.Equal("/tmp/a.log", Assert.Single(dialog.CurrentOutput).RemotePath);
            });
        }

        [Fact]
        public void ACallersScript_ShowsItsVariable_OnACopy()
        {
            // The dialog is never shown here and gets no User; CurrentVariables is read right
            // after Script is assigned.
            var script = new Script { Name = "collect", Contents = "tar czf /tmp/logs.tgz \"$LOGS\"" };
            // The collection initializer adds to the variable's existing Enumeration rather than
            // replacing it.
            script.AddVariable(new ScriptVariable { Name = "LOGS", DefaultValue = "/var/log", Enumeration = { { "/var/log", "logs" } } });
            using (var dialog = new AdvancedScriptDialog { Script = script })
            {
                var copy = Assert.Single(dialog.CurrentVariables);
                // Clearing the copy's list leaves the script's variable with its one entry, so the
                // enumeration itself is copied, not shared.
                copy.Enumeration.Clear();
                Assert.Equal("LOGS /var/log", copy.Name + " " + copy.DefaultValue);
                Assert.Single(script.Variables.Single().Enumeration);
            }
        }

        /// <summary>
        /// Answers the modal forms in the order given: each is filled and taken with OK (or
        /// cancelled, for a null fill); an error message box between them is counted and closed.
        /// </summary>
        private sealed class User
        {
            /// <summary>
            /// Each entry holds the form type expected next and the fill to run on it, with null
            /// meaning Cancel.
            /// </summary>
            private readonly Queue<Tuple<Type, Action<Form>>> _answers = new Queue<Tuple<Type, Action<Form>>>();
            /// <summary>
            /// A Windows Forms timer, so Tick runs on the UI thread every 50 ms between the modal
            /// loop's messages.
            /// </summary>
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 50 };
            /// <summary>
            /// The form Tick answered last, kept so that a form still closing is not answered a
            /// second time.
            /// </summary>
            private Form _answered;

            public User()
            {
                _timer.Tick += (s, e) => Tick();
                _timer.Start();
            }

            public int Errors { get; private set; }

            public void Answer<T>(Action<T> fill) where T : Form
            {
                // Wraps the typed fill into an Action<Form> with a cast; a null fill stays null so
                // Tick can tell Cancel from OK.
                _answers.Enqueue(Tuple.Create<Type, Action<Form>>(typeof(T), fill == null ? null : new Action<Form>(f => fill((T)f))));
            }

            private void Tick()
            {
                if (_answered != null && _answered.Visible)
                    return;
                // Picks the last visible modal form listed in OpenForms; the tests expect that to
                // be the error box when one is shown over a form.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
                if (form == null)
                    return;
                _answered = form;
                // Error boxes are known only by the title "Error" and take no queued answer.
                if (form.Text == "Error")
                {
                    Errors++;
                    form.DialogResult = DialogResult.OK;
                    return;
                }
                // Dequeue throws when no answer is left, so an unexpected form fails the tick, as
                // does a form of another type than queued.
                var answer = _answers.Dequeue();
                Assert.IsType(answer.Item1, form);
                if (answer.Item2 != null)
                    answer.Item2(form);
                // Setting DialogResult on a modal form closes it with OK or Cancel.
                form.DialogResult = answer.Item2 == null ? DialogResult.Cancel : DialogResult.OK;
            }
        }
    }
}
