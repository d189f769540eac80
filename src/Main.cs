using ScriptDebugHost;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Mastercam.App;
using Mastercam.App.Exceptions;
using Mastercam.App.Types;
using Mastercam.IO;
using IPCServer.IPC;
using NetScripting.Services;
using Application = System.Windows.Application;
using IPCServer.Properties;

namespace IPCServer
{
    /// <summary>
    /// Main class for the Mastercam Add-In
    /// </summary>
    public class Main : NetHook3App
    {
        /// <summary>
        /// Startup hook to setup unhandled exception handling
        /// </summary>
        public override MCamReturn Init(int param)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => HandleUnhandledException(args.ExceptionObject as Exception);
            // CatchException routes UI-thread exceptions to ThreadException instead of ending the
            // process.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += (sender, args) => HandleUnhandledException(args.Exception);
            return base.Init(param);
        }

        /// <summary>
        /// Initialization for the Mastercam Add-In class
        /// Runs the async control loop
        /// This would be the entry point if running a Mastercam Add-In
        /// </summary>
        public override MCamReturn Run(int param)
        {
            // The loop runs on a thread-pool thread, so Run returns immediately and the Mastercam
            // UI stays responsive.
            Task.Run(ControlLoop);
            return MCamReturn.NoErrors;
        }

        /// <summary>
        /// This is the control loop in the add-in.
        /// It uses the AddInServer class to expose NamedPipe functionality.
        /// There is a pipe client to use this server.
        /// </summary>
        private static async Task ControlLoop()
        {
            // The dispatcher is captured once so that later add-in and script calls can be sent
            // back to the UI thread.
            IAsyncServer server = new AsyncAddInServer(new RunUserCodeInterpreter(Application.Current.Dispatcher));
            // The loop never exits, so after a STOP or a dropped client a new pipe is opened and
            // waits for the next connection.
            while (true)
            {
                await Task.Run(() => server.ConversationWithTheClientAsync());
            }
        }

        /// <summary>
        /// Default method to address any unhandled exceptions.
        /// In this case we show the exception in a message box and log the message.
        /// </summary>
        private void HandleUnhandledException(Exception e)
        {
            DialogManager.Exception(new MastercamException(e.Message, e.InnerException));
            // The inner exception's message is logged when there is one, since it usually holds
            // the underlying cause.
            var logMessage = e.InnerException != null ? e.InnerException.Message : e.Message;
            var addInAssemblyName =  Assembly.GetExecutingAssembly().FullName;
            EventManager.LogEvent(Mastercam.IO.Types.MessageSeverityType.Error, addInAssemblyName, logMessage);
        }
    }
}
