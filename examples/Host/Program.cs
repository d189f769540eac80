using System;
using System.Windows;

namespace Host
{
    /// <summary>
    /// Example host: does the CAD host's part and no more.
    /// It creates the WPF application whose dispatcher the add-in uses, loads the add-in and runs the application.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var application = new Application();
            var addIn = new IPCServer.Main();
            addIn.Init(0);
            addIn.Run(0);
            application.Run();
        }
    }
}
