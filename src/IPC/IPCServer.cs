using NetScripting;
using ScriptDebugHost.ScriptExecution;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using IPCServer.Properties;
using Mastercam.IO;
using Mastercam.Support;
using NetScripting.Services;
using Dispatcher = System.Windows.Threading.Dispatcher;
using System.Text;

namespace IPCServer.IPC
{
    /// <summary>
    /// Interface to define how the pipe server must handle responding to client messages
    /// </summary>
    public interface IClientMessageInterpreter
    {
        /// <summary>
        /// Define how the server responds to a given client message.
        /// </summary>
        /// <param name="clientMessage">The client message to process and handle appropriately</param>
        /// <returns>The response to be transmitted back to the client</returns>
        Task<ServerResponse> RespondToClientMessage(string clientMessage);

        /// <summary>
        /// The initial message to show the client when connecting
        /// </summary>
        /// <returns>The initial client message</returns>
        string GetInitialMessage();
    }

    /// <summary>
    /// Interface to expose basic asynchronous server functionality to run the server and read/write to the pipe
    /// </summary>
    public interface IAsyncServer
    {
        /// <summary>
        /// Handle client connection, this is where most of the work happens
        /// </summary>
        Task ConversationWithTheClientAsync();
    }

    /// <summary>
    /// Struct to contain the required info the server should respond with
    /// </summary>
    public struct ServerResponse
    {
        /// <summary>
        /// Whether the server should continue to run after responding
        /// </summary>
        public bool ContinueServer;
        /// <summary>
        /// The response message string
        /// </summary>
        public string Message;
    }

    /// <summary>
    /// An opinionated pipe server to handle specific messages related to mastercam
    /// It runs user code via a script absolute path and starts up a named pipe the external app connects to.
    /// </summary>
    public class AsyncAddInServer : IAsyncServer
    {
        private static readonly int ProcessId = Process.GetCurrentProcess().Id;
        /// <summary>
        /// The pipe name includes the Mastercam process id, so each running instance gets its own
        /// pipe. The client must know that id; for example, process 1234 listens on
        /// "MastercamPipe1234".
        /// </summary>
        private static readonly string PipeName = "MastercamPipe" + ProcessId;
        private readonly IClientMessageInterpreter interpreter;

        public AsyncAddInServer(IClientMessageInterpreter interpreter)
        {
            this.interpreter = interpreter;
        }

        /// <summary>
        /// Sits and waits for a connection from the client.
        /// When client connection is established this method runs until the conversation is complete, blocking the main server thread.
        /// </summary>
        public async Task ConversationWithTheClientAsync()
        {
            // Only one server instance is allowed per pipe name, and Message mode is what makes
            // IsMessageComplete meaningful on the read side. The using disposes the pipe when the
            // conversation ends, so each call creates a fresh pipe.
            using var namedPipeServer = new NamedPipeServerStream(
                PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message
            );

            try
            {
                var connectionWatch = Stopwatch.StartNew();
                await namedPipeServer.WaitForConnectionAsync();
                connectionWatch.Stop();

                // The client receives this greeting once, right after connecting and before it
                // sends anything.
                await WriteToPipeAsync(namedPipeServer, $"Connected in {connectionWatch.ElapsedMilliseconds} milliseconds. {interpreter.GetInitialMessage()}");

                bool serverUp = true;
                while (serverUp)
                {
                    // Trailing NUL characters are stripped before interpreting, so a padded
                    // message such as "STOP\0\0" still matches the command prefixes.
                    var clientMessage = (await ProcessSingleReceivedMessageAsync(namedPipeServer)).Trim('\0');
                    var response = await interpreter.RespondToClientMessage(clientMessage);
                    // The reply is written even when the loop is about to end, so the client
                    // always receives the final message, such as the shutdown notice, before the
                    // pipe closes.
                    serverUp = response.ContinueServer;
                    await WriteToPipeAsync(namedPipeServer, response.Message);
                }

                DialogManager.OK(Resources.ServerShutDown, Resources.Title);
            }
            // This exception is expected on HangUp if a user is on DATA_CHANGE level of debugging script.
            // Debugger attempts to make a duplicate connection on the namedpipe (NamedPipeServerStream is already in use)
            // causing an exception on write.
            catch (IOException){
                // The return still runs the finally block, so the pipe is disconnected before the
                // next conversation starts.
                return;
            }
            // Also look for a more general exception and log it to message center and message box before closing out
            catch (Exception exception)
            {
                SingletonBehaviour<ExceptionHandlingService>.Instance.HandleUnhandledException(exception);
            }
            // Make sure the pipe gets disconnected (which disables the IsConnected property)
            finally
            {
                namedPipeServer.Disconnect();
            }
        }

        /// <summary>
        /// Asynchronously read the incoming message from the client pipe.
        /// Typically used in a loop to iterate over new messages to handle.
        /// </summary>
        /// <param name="namedPipeServer"></param>
        /// <returns>The client message, the '\0' final trimming should be done afterwards</returns>
        private static async Task<string> ProcessSingleReceivedMessageAsync(NamedPipeServerStream namedPipeServer)
        {
            StringBuilder messageBuilder = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            // Reads arrive in 5-byte chunks, so one UTF-8 character can be split across two reads.
            // The single decoder keeps the leftover bytes between calls, so those characters still
            // decode correctly.
            var messageBuffer = new byte[5];
            // The loop runs until the whole client message has been read, whatever its length.
            do {
                var bytesRead = await namedPipeServer.ReadAsync(messageBuffer, 0, messageBuffer.Length);
                var currentMessagePart = new char[decoder.GetCharCount(messageBuffer, 0, bytesRead)];
                decoder.GetChars(messageBuffer, 0, bytesRead, currentMessagePart, 0);
                messageBuilder.Append(currentMessagePart);
                messageBuffer = new byte[messageBuffer.Length];
            } while (!namedPipeServer.IsMessageComplete);

            return messageBuilder.ToString();
        }

        /// <summary>
        /// Write to the client pipe from the server pipe
        /// </summary>
        /// <param name="pipe">The pipe to write through</param>
        /// <param name="msg">The server message to write</param>
        private static async Task WriteToPipeAsync(NamedPipeServerStream pipe, string msg)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(msg);
            // No delimiter or length prefix is sent, so the client relies on message-mode
            // boundaries to split replies.
            await pipe.WriteAsync(messageBytes, 0, messageBytes.Length);
        }
    }

    /// <summary>
    /// This class opinionatedly interprets how to handle incoming messages from the connecting client
    /// The client maintains the entire conversation,
    /// Sending, receiving, and ending the process
    /// In this implementation, two messages are interpreted to do something in mastercam
    /// One, is to RUN, which runs an external add-in or script
    /// Two, is to stop the pipe server by sending 'STOP' to the server
    /// </summary>
    public class RunUserCodeInterpreter : IClientMessageInterpreter
    {
        private readonly Dispatcher dispatcher;

        // Start of consts
        private const string StopCode = "STOP";
        private const string RunCode = "RUN";
        private const string HelpCode = "HELP";
        private const string Prompt = "Enter next command.";
        private const string InitialMessage = "Enter a command. 'HELP' for options.";
        private const string MsgOnQuit = "Shutting server down.";
        private const string HelpMessage = "\n" +
                                       "\t'RUN [scriptPath]' to run a script\n" +
                                       "\t'RUN [ftName] [ftCommand]' to run add-in via ExternalAppsManager.RunFTCommand()\n" +
                                       "\t'STOP' to close down the server\n" +
                                       "\t'HELP' to see this menu";
        private const string InvalidCommandMessage = "The command received was not valid. Please try again or 'HELP' for options.";
        private const string RunSuccess = "Ran Successfully.";
        private const string AddInExceptionTemplate = "The following exception occurred while running Add-In: ";
        private const string AddInExecutionFailure = "Add-in not found or failed during the execution process.";
        // End of consts

        public RunUserCodeInterpreter(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Given the message interpret how to handle it.
        /// Stop will stop this async server.
        /// Run with a command will start a new API instance for the external command.
        /// </summary>
        /// <param name="clientMessage">Clients message that will be stripped of '\0' trailing char already</param>
        /// <returns>The server response with message and whether to continue the server</returns>
        public async Task<ServerResponse> RespondToClientMessage(string clientMessage)
        {
            // STOP is checked first, and its reply carries no prompt because the conversation ends
            // after it.
            if (clientMessage.StartsWith(StopCode))
            {
                return new ServerResponse() { ContinueServer = false, Message = MsgOnQuit };
            }

            string serverMessage = InvalidCommandMessage;
            if (clientMessage.StartsWith(RunCode))
            {
                // The command word and surrounding whitespace are removed. For example, "RUN
                // C:\s.cs " becomes "C:\s.cs".
                serverMessage = await RunAddIn(clientMessage.Substring(RunCode.Length).Trim());
            } else if(clientMessage.StartsWith(HelpCode))
            {
                serverMessage = HelpMessage;
            }
            // Every reply except STOP ends with the prompt on a new line, so the client can tell
            // it may send the next command.
            return new ServerResponse() {ContinueServer = true, Message = $"{serverMessage}\n{Prompt}"};
        }

        public string GetInitialMessage()
        {
            return InitialMessage;
        }

        /// <summary>
        /// Dispatch mastercam api calls from the background thread to run the external app.
        /// </summary>
        /// <param name="clientMessage">The command with args to run an external command.</param>
        /// <returns>The message to be returned to the pipe client.</returns>
        private async Task<string> RunAddIn(string clientMessage)
        {
            if (ScriptExecutionManager.IsValidScriptPath(clientMessage))
            {
                // Script execution is marshalled onto the UI thread, and awaiting the operation
                // delays the reply until the script has finished there.
                await dispatcher.BeginInvoke(new Action(() =>
                {
                    ScriptExecutionManager.ExecuteScript(clientMessage);
                }));
                return RunSuccess;
            }

            // Input that is not a valid script path is split on whitespace and treated as an
            // add-in name with an optional command.
            var clientMessageArgs = clientMessage.Split();
            return clientMessageArgs.Length >= 1 ? RunFtAddIn(clientMessageArgs) : InvalidCommandMessage;
        }

        /// <summary>
        /// Ftn's can take 1 or 2 params, one with no args call, two with args
        /// This is a clean up method that handles executing the external add-in by dispatching to the mastercam UI
        /// </summary>
        /// <param name="clientMessageArgs">The command and args as strings</param>
        /// <returns>Success message or message containing exception to return to client</returns>
        private string RunFtAddIn(string[] clientMessageArgs)
        {
            try
            {
                // Only the first two tokens are used; anything after the command is ignored.
                FTExecuteFunc runFTCommand = clientMessageArgs.Length >= 2 ? new FTExecuteFunc(() => ExternalAppsManager.RunFTCommand(clientMessageArgs[0], clientMessageArgs[1])) : () => ExternalAppsManager.RunFTCommand(clientMessageArgs[0]);
                // Invoke blocks this background thread until the add-in call returns on the UI
                // thread.
                bool result = (bool)dispatcher.Invoke(runFTCommand);

                if (result)
                {
                    return RunSuccess;
                }

                // A false result is turned into an exception so that it and a thrown exception
                // both produce the same style of message. The server keeps running either way.
                throw new InvalidOperationException(AddInExecutionFailure);
            }
            catch (Exception exception)
            {
                return $"{AddInExceptionTemplate}{exception.Message}";
            }
        }

        private delegate bool FTExecuteFunc();
    }
}
