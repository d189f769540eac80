// Stand-in for the CAD host's API, which is not to be had here: only the types and members that src/ calls.
// It shows no window: each dialog and each logged event is one line on standard output.
using System;
using System.IO;
using Mastercam.App.Exceptions;
using Mastercam.App.Types;
using Mastercam.IO.Types;

namespace Mastercam.App.Types
{
    public enum MCamReturn { NoErrors }
}

namespace Mastercam.App
{
    public abstract class NetHook3App
    {
        public virtual MCamReturn Init(int param) => MCamReturn.NoErrors;

        public abstract MCamReturn Run(int param);
    }
}

namespace Mastercam.App.Exceptions
{
    public class MastercamException : Exception
    {
        public MastercamException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Mastercam.IO.Types
{
    public enum MessageSeverityType { Error }
}

namespace Mastercam.IO
{
    public static class DialogManager
    {
        public static void OK(string message, string title) => Console.WriteLine($"Dialog OK: {title}: {message}");

        public static void Exception(MastercamException exception) => Console.WriteLine($"Dialog Exception: {exception.Message}");
    }

    public static class EventManager
    {
        public static void LogEvent(MessageSeverityType severity, string source, string message) => Console.WriteLine($"Log {severity}: {source}: {message}");
    }
}

namespace Mastercam.Support
{
    public static class ExternalAppsManager
    {
        public static bool RunFTCommand(string ftName) => RunFTCommand(ftName, null);

        /// <summary>The host would load the function table file ftName and run ftCommand from it.</summary>
        public static bool RunFTCommand(string ftName, string ftCommand)
        {
            Console.WriteLine($"RunFTCommand: {ftName} {ftCommand}");
            return File.Exists(ftName);
        }
    }
}
