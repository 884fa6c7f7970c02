/*
 * Hooks the Windows Forms thread, AppDomain and unobserved-task exception events so that each
 * failure is logged as an error under the runtime category. Every call to Install adds another set
 * of handlers.
 */
namespace WaveLinkControl.Windows.Diagnostics;

internal static class ExceptionCapture
{
    public static void Install(JsonFileLog log)
    {
        System.Windows.Forms.Application.ThreadException += (_,arguments)=>log.Error("runtime","ui.unhandled_exception","An unhandled Windows Forms exception occurred.",arguments.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_,arguments)=>log.Error("runtime","appdomain.unhandled_exception","An unhandled process exception occurred.",arguments.ExceptionObject as Exception,new Dictionary<string,object?>{["isTerminating"]=arguments.IsTerminating});
        // Marking the exception observed after logging means it is no longer treated as
        // unobserved.
        TaskScheduler.UnobservedTaskException += (_,arguments)=>{log.Error("runtime","task.unobserved_exception","An unobserved task exception occurred.",arguments.Exception);arguments.SetObserved();};
    }
}
