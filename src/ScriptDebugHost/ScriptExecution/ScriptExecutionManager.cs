using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;

namespace ScriptDebugHost.ScriptExecution
{
    /// <summary>
    /// Compiles a C# script file in memory and runs its entry point
    /// </summary>
    public static class ScriptExecutionManager
    {
        private const string ScriptExtension = ".cs";

        /// <summary>
        /// Whether the path names an existing C# script file
        /// </summary>
        public static bool IsValidScriptPath(string scriptPath)
        {
            return File.Exists(scriptPath) && string.Equals(Path.GetExtension(scriptPath), ScriptExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compile the script and run its static Main, with or without string[] arguments.
        /// </summary>
        /// <exception cref="InvalidOperationException">The script does not compile; the message holds the first error.</exception>
        public static void ExecuteScript(string scriptPath)
        {
            using var provider = new CSharpCodeProvider();
            var parameters = new CompilerParameters { GenerateExecutable = true, GenerateInMemory = true };
            var results = provider.CompileAssemblyFromFile(parameters, scriptPath);
            var firstError = results.Errors.Cast<CompilerError>().FirstOrDefault(error => !error.IsWarning);
            if (firstError != null)
            {
                throw new InvalidOperationException(firstError.ToString());
            }

            var entryPoint = results.CompiledAssembly.EntryPoint;
            entryPoint.Invoke(null, entryPoint.GetParameters().Length == 0 ? null : new object[] { new string[0] });
        }
    }
}
