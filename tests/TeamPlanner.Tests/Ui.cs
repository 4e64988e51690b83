using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One WinForms thread for the whole run (Mono's X11 driver wants a single UI thread); tests post
/// their bodies to it and wait.
/// </summary>
internal static class Ui
{
    static readonly Form host;

    static Ui()
    {
        var ready = new ManualResetEventSlim();
        Form created = null;
        var thread = new Thread(() =>
        {
            created = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized };
            created.Load += delegate { ready.Set(); };
            Application.Run(created);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
        host = created;
    }

    public static void Run(Func<Task> body, int seconds = 60)
    {
        var done = new TaskCompletionSource<bool>();
        host.BeginInvoke((Action)(async () =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }));
        if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("The UI did not finish in time.");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Waits on the UI thread, letting its messages run, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > limit) throw new TimeoutException("The condition was not reached.");
            await Task.Delay(50);
        }
    }

    public static object Get(object target, string name)
    {
        var type = target as Type ?? target.GetType();
        var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        return field.GetValue(target is Type ? null : target);
    }

    public static void Set(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }

    public static object Call(object target, string name, params object[] arguments)
    {
        var type = target as Type ?? target.GetType();
        var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        return method.Invoke(target is Type ? null : target, arguments);
    }
}
