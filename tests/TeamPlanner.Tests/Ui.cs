using System;
using System.Linq;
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
        bool finished = done.Task.Wait(TimeSpan.FromSeconds(seconds));
        // A failed test may leave a dialog open; closed here, it cannot hold up the next tests.
        host.Invoke((Action)(() => { foreach (Form form in Application.OpenForms.Cast<Form>().Where(item => item.Modal).ToArray()) form.Close(); }));
        if (!finished) throw new TimeoutException("The UI did not finish in time.");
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

    /// <summary>
    /// Hands each dialog or message box that opens from now on (on the UI thread, while a modal
    /// loop runs) to the handler once; the handler returns true when it expects no more.
    /// </summary>
    public static void OnDialog(Func<Form, bool> handler)
    {
        var seen = new System.Collections.Generic.HashSet<Form>(Application.OpenForms.Cast<Form>());
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += delegate
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (seen.Contains(form) || !form.Visible) continue;
                seen.Add(form);
                if (handler(form)) { timer.Stop(); timer.Dispose(); }
                return;
            }
        };
        timer.Start();
    }

    /// <summary>All controls under a control, depth first.</summary>
    public static System.Collections.Generic.IEnumerable<Control> All(Control control)
    {
        foreach (Control child in control.Controls)
        {
            yield return child;
            foreach (Control item in All(child)) yield return item;
        }
    }

    /// <summary>
    /// The text of every label and button in a form or dialog; for Mono's message box, its
    /// message first.
    /// </summary>
    public static string[] Texts(Control control)
    {
        var message = control.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        var texts = All(control).Where(item => item is Label || item is ButtonBase).Select(item => item.Text);
        return (message == null ? texts : new[] { (string)message.GetValue(control) }.Concat(texts)).ToArray();
    }

    public static T Find<T>(Control control, string text) where T : Control
    {
        return All(control).OfType<T>().First(item => item.Text == text);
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
