using System;
using System.Reflection;
using Mastercam.App.Exceptions;
using Mastercam.IO;
using Mastercam.IO.Types;

namespace NetScripting.Services
{
    /// <summary>
    /// Shows an exception in a message box and logs it to the message center
    /// </summary>
    public class ExceptionHandlingService
    {
        public void HandleUnhandledException(Exception e)
        {
            DialogManager.Exception(new MastercamException(e.Message, e.InnerException));
            var logMessage = e.InnerException != null ? e.InnerException.Message : e.Message;
            EventManager.LogEvent(MessageSeverityType.Error, Assembly.GetExecutingAssembly().FullName, logMessage);
        }
    }
}
