/*
 * Compiles device-action scripts written in C# into in-memory assemblies and runs them against a
 * device. CanExecute and Execute both go through GetScriptActionFromCache, which looks up a
 * compiled action by the hash of the script text and compiles it through GetScriptAction on a
 * miss. GetScriptAction wraps a bare script body in a generated Action class (BuildActionString),
 * references the assembly set that GetReferencedAssemblies gathers once, and creates the type
 * named "Action" as an IScriptAction. Execute hands the update agent and attribute store to that
 * instance before running it, between the base class's BeforeExecute and AfterExecute hooks.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CSharp;
using Renvetec.Core;
using Renvetec.Net;
using Renvetec.Onvif;
using Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions
{
    class CSharpScriptRunner : ScriptRunner
    {
        /// <summary>
        /// Per-runner store of compiled actions, keyed by the string hash of the script contents,
        /// so scripts with the same text share one instance.
        /// </summary>
        private readonly Dictionary<int, IScriptAction> _cache = new Dictionary<int, IScriptAction>();
        /// <summary>
        /// Static, so it is shared by every runner; it is filled on the first compile and then
        /// reused unchanged.
        /// </summary>
        private static Assembly[] _referencedAssemblies;
        private readonly SeldaVio.ISmAttributes _smAttributes;

        public CSharpScriptRunner(IUpdateAgent updateAgent, SeldaVio.ISmAttributes smAttributes,
            SeldaVio.Renvetec.ISmRegistrationInfo smRegistrationInfo)
            : base(updateAgent, smRegistrationInfo)
        {
            _smAttributes = smAttributes;
        }

        public override bool CanExecute(Script script, SeldaVio.Renvetec.RenvetecDevice device)
        {
            // Any failure, whether a compile error or an exception thrown by the action's own
            // CanExecute, reports false instead of propagating.
            try
            {
                IScriptAction action = GetScriptActionFromCache(script);
                return action != null && action.CanExecute(device);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override void Execute(ScriptData script, SeldaVio.Renvetec.RenvetecDevice device)
        {
            // BeforeExecute may replace the script through ref; when it returns false, neither the
            // action nor AfterExecute runs.
            if (!BeforeExecute(ref script, device))
                return;
            // With throwExceptions set, a failed first compile raises InvalidOperationException
            // listing the errors, so AfterExecute is skipped.
            IScriptAction scriptMethods = this.GetScriptActionFromCache(script.Script, true);
            if (scriptMethods != null) {
                // The cached instance is reused across calls, so these properties are set again on
                // every run before Execute.
                scriptMethods.UpdateAgent = UpdateAgent;
                scriptMethods.SmAttributes = _smAttributes;
                scriptMethods.Execute(device, script.Variables);
            }
            AfterExecute(script, device);
        }

        public override bool SupportsScript(Script script)
        {
            return script.IsDeviceAction;
        }

        private IScriptAction GetScriptActionFromCache(Script script,bool throwExceptions = false)
        {
            string contents = script.Contents;
            // Equal text gives an equal key, so a given script is compiled once per runner and
            // then served from the cache.
            int key = contents.GetHashCode();

            if (_cache.ContainsKey(key))
                return _cache[key];

            return _cache[key] = GetScriptAction(contents,throwExceptions);
        }

        private static IScriptAction GetScriptAction(string contents, bool throwExceptions = false)
        {
            // Builds an in-memory library; warnings never fail the compile.
            var compilerParameters = new System.CodeDom.Compiler.CompilerParameters
            {
                TreatWarningsAsErrors = false,
                GenerateInMemory = true,
                GenerateExecutable = false,
                CompilerOptions = "/optimize"
            };

            Assembly[] referencedAssemblies = GetReferencedAssemblies();
            // The compiler takes file paths, so each reference is passed by its Location.
            string[] referencePaths = referencedAssemblies.Select(a => a.Location).ToArray();
            compilerParameters.ReferencedAssemblies.AddRange(referencePaths);

            // The "CompilerVersion" option set to "v4.0" selects the .NET 4 C# compiler.
            var compiler = new CSharpCodeProvider(new Dictionary<String, String> { { "CompilerVersion", "v4.0" } });
            string actionString = BuildActionString(contents);
            var comResults = compiler.CompileAssemblyFromSource(compilerParameters, actionString);
            // Only errors abort the compile, and warnings are filtered out of the exception text.
            if (comResults.Errors.HasErrors)
            {
                if(throwExceptions)
                    throw new InvalidOperationException(string.Join("\r\n",comResults.Errors.Cast<CompilerError>()
                        .Where(error => !error.IsWarning).Select(error => error.ToString())));
                return null;
            }
            // The source must declare a type named exactly Action in the global namespace, with a
            // public parameterless constructor, that implements IScriptAction; if the type does
            // not implement it, the as-cast gives null and Execute does nothing.
            return comResults.CompiledAssembly.CreateInstance("Action") as IScriptAction;
        }

        /// <summary>
        /// Breadth-first walk of the reference graph, starting from the assembly that declares
        /// IScriptAction. Each round adds the current frontier to the list, gathers every reference
        /// of that frontier, keeps the highest version for each simple name, drops names already
        /// listed by full name, and loads the rest reflection-only as the next frontier. The walk
        /// stops when a round finds nothing new, and the result is kept in the static field.
        /// </summary>
        private static Assembly[] GetReferencedAssemblies()
        {
            if (_referencedAssemblies != null)
                return _referencedAssemblies;

            var list = new List<Assembly>();
            var search = new List<Assembly>
                         {
                             typeof(IScriptAction).Assembly
                         };

            while(search.Count > 0)
            {
                list.AddRange(search);
                var found = from item in search
                            from a in item.GetReferencedAssemblies()
                            group a by a.Name into g
                            select g.OrderByDescending(asm => asm.Version).First();
                // This filter compares FullName, so another version of an assembly that is already
                // listed can still join the next frontier; the final Distinct by simple name
                // removes such duplicates and keeps the first one listed.
                var thisSearch = found.Where(asm => !list.Select(a => a.FullName).Contains(asm.FullName)).Select(asm => Assembly.ReflectionOnlyLoad(asm.FullName));
                // Dynamic assemblies are dropped, and so are QuaviZa.* files, which are
                // neither added nor followed.
                search = thisSearch.Where(a => !a.IsDynamic && !Path.GetFileName(a.Location).StartsWith("QuaviZa.")).ToList();
            }
            return _referencedAssemblies = list.Distinct(new AssemblyComparer()).ToArray();
        }

        /// <summary>
        /// Treats assemblies as equal by simple name alone, ignoring version, culture and public
        /// key, so two versions of one library count as one.
        /// </summary>
        private class AssemblyComparer : IEqualityComparer<Assembly>
        {
            public bool Equals(Assembly x, Assembly y)
            {
                return x.GetName().Name == y.GetName().Name;
            }

            public int GetHashCode(Assembly obj)
            {
                return obj.GetName().Name.GetHashCode();
            }
        }

        /// <summary>
        /// If the contents already declare a class Action (the regex class\s+Action also matches
        /// names that begin with Action, such as ActionHelper), they are used as the whole source
        /// after the usings. Otherwise they become the body of an Execute override, with parameters
        /// device and UserData, in a class deriving from ScriptAction; for example, the contents
        /// "return;" become that method's only statement.
        /// </summary>
        private static string BuildActionString(string contents)
        {
            // constructing an action that contains the message contents
            var sb = new StringBuilder();
            foreach (var defaultImport in DefaultImports)
                sb.AppendLine(string.Format("using {0};", defaultImport));

            if (Regex.IsMatch(contents, @"class\s+Action"))
            {
                sb.Append(contents);
                return sb.ToString();
            }

            sb.AppendLine(@"class Action : ScriptAction {");
            sb.AppendLine(@"    public override void Execute(RenvetecDevice device, Dictionary<string, string> UserData) {");
            sb.AppendLine(contents);
            sb.AppendLine(@"     }");
            sb.AppendLine(@"}");
            return sb.ToString();
        }

        /// <summary>
        /// Each entry becomes a using directive at the top of every script; the last three are
        /// aliases, so scripts can write Attributes.X, DeviceTypes.X and ServiceTypes.X.
        /// </summary>
        private static IEnumerable<string> DefaultImports
        {
            get
            {
                yield return "System";
                yield return "System.Collections";
                yield return "System.Collections.Generic";
                yield return "System.Linq";
                yield return "System.IO";
                yield return "System.Net";
                yield return "System.Text";
                yield return "Renvetec.Core";
                yield return "Renvetec.Net";
                yield return "Renvetec.Onvif";
                yield return "Renvetec.UPnP";
                yield return "SeldaVio";
                yield return "SeldaVio.Renvetec";
                yield return "UtilitiesBase";
                yield return "UtilitiesBase.DeviceActions";
                yield return "Attributes = SeldaVio.Renvetec.Constants.Attributes";
                yield return "DeviceTypes = SeldaVio.Renvetec.Constants.DeviceTypes";
                yield return "ServiceTypes = SeldaVio.Renvetec.Constants.ServiceTypes";
            }
        }
    }
}
