/*
 * Starts the WinForms application with a global mouse-wheel message filter and routes unhandled
 * exceptions from the UI thread, the AppDomain and the task scheduler to the main form.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ClimateSyncTool;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        // Must be called before any window is created, and makes UI-thread exceptions raise
        // ThreadException.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        ApplicationConfiguration.Initialize();
        Application.AddMessageFilter(new GlobalMouseWheelMessageFilter());
        var mainForm = new MainForm();
        // Registered after the form exists, since every handler reports through it.
        RegisterGlobalExceptionHandlers(mainForm);
        Application.Run(mainForm);
    }

    private static void RegisterGlobalExceptionHandlers(MainForm mainForm)
    {
        Application.ThreadException += (_, args) =>
            mainForm.ReportGlobalException(args.Exception, "UI thread", true);

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception, so other objects are wrapped.
            var ex = args.ExceptionObject as Exception ??
                     new Exception($"Non-exception unhandled object: {args.ExceptionObject}");
            mainForm.ReportGlobalException(ex, "AppDomain", true);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            mainForm.ReportGlobalException(args.Exception, "TaskScheduler", false);
            // Marks the task exception as observed after it has been reported.
            args.SetObserved();
        };
    }
}
