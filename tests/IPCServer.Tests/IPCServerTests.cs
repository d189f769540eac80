/*
 * Tests the add-in's parts by capturing what the host API writes to standard output. The checks
 * cover the interpreter's replies to HELP, STOP and an unknown command, how exceptions reach the
 * dialog and the log, and how scripts are checked, compiled and run. HostOutput swaps Console.Out
 * for a StringWriter around an action, so each dialog or log line becomes text the test can match.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using IPCServer.IPC;
using NetScripting;
using NetScripting.Services;
using ScriptDebugHost.ScriptExecution;
using Xunit;

namespace IPCServer.Tests
{
    // One class, so that no two tests redirect the console at once.
    public class IPCServerTests
    {
        // Runs the action and returns what the host stand-in wrote meanwhile.
        private static string HostOutput(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally means a throwing action still gives the real console back
                // to later tests.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public async Task InterpreterAnswersHelpStopAndInvalidCommands()
        {
            // Dispatcher.CurrentDispatcher makes a dispatcher for the test thread if it has none.
            var interpreter = new RunUserCodeInterpreter(Dispatcher.CurrentDispatcher);

            var help = await interpreter.RespondToClientMessage("HELP");
            Assert.True(help.ContinueServer);
            Assert.Contains("'RUN [scriptPath]' to run a script", help.Message);

            var stop = await interpreter.RespondToClientMessage("STOP");
            Assert.False(stop.ContinueServer);
            Assert.Equal("Shutting server down.", stop.Message);

            var invalid = await interpreter.RespondToClientMessage("JUMP");
            Assert.True(invalid.ContinueServer);
            Assert.StartsWith("The command received was not valid.", invalid.Message);
        }

        [Fact]
        public void InitShowsAndLogsExceptionsOnTheUIThread()
        {
            new Main().Init(0);

            // OnThreadException raises Application.ThreadException, so this only passes if Init
            // left a handler that shows and logs the exception.
            var output = HostOutput(() => System.Windows.Forms.Application.OnThreadException(new Exception("outer", new Exception("inner"))));

            Assert.Contains("Dialog Exception: outer", output);
            // The source is the assembly's FullName, which starts with its simple name and a
            // comma.
            Assert.Contains("Log Error: IPCServer, ", output);
            // The log takes the inner exception's message when there is one, so it ends with
            // "inner" while the dialog shows "outer".
            Assert.EndsWith(": inner" + Environment.NewLine, output);
        }

        [Fact]
        public void ExceptionHandlingServiceShowsAndLogsTheException()
        {
            var output = HostOutput(() => SingletonBehaviour<ExceptionHandlingService>.Instance.HandleUnhandledException(new IOException("pipe broke")));

            Assert.Contains("Dialog Exception: pipe broke", output);
            Assert.Contains("Log Error: IPCServer, ", output);
            // With no inner exception the logged message falls back to the exception's own
            // message.
            Assert.EndsWith(": pipe broke" + Environment.NewLine, output);
        }

        [Fact]
        public void ScriptsAreValidatedCompiledAndRun()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var written = Path.Combine(folder, "written.txt");
            var script = Path.Combine(folder, "Script.cs");
            // The verbatim literal lets the temp path's backslashes through unescaped, and Main
            // has no parameters, so it is invoked with null arguments.
            File.WriteAllText(script, "class Script { static void Main() { System.IO.File.WriteAllText(@\"" + written + "\", \"ran\"); } }");
            var notAScript = Path.Combine(folder, "Tool.ft");
            File.WriteAllText(notAScript, "");
            var broken = Path.Combine(folder, "Broken.cs");
            File.WriteAllText(broken, "class Broken { static void Main() { int x = } }");

            Assert.True(ScriptExecutionManager.IsValidScriptPath(script));
            ScriptExecutionManager.ExecuteScript(script);
            Assert.Equal("ran", File.ReadAllText(written));

            Assert.False(ScriptExecutionManager.IsValidScriptPath(Path.Combine(folder, "Missing.cs")));
            // The file exists, but the ".ft" extension fails the check.
            Assert.False(ScriptExecutionManager.IsValidScriptPath(notAScript));
            // The syntax error is the first non-warning error, so compilation throws.
            Assert.Throws<InvalidOperationException>(() => ScriptExecutionManager.ExecuteScript(broken));
        }
    }
}
