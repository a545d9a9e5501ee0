using System.Diagnostics;
using System.Drawing;

namespace DiagPC.Tests;

/// <summary>
/// Drives the program's forms under Xvfb on one UI thread with a message loop and the WinForms
/// synchronization context, as Application.Run gives the program.
/// </summary>
static class Ui
{
    static readonly SynchronizationContext Context = StartUiThread();

    static SynchronizationContext StartUiThread()
    {
        SynchronizationContext? ctx = null;
        using var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return ctx!;
    }

    /// <summary>Runs a test's body on the UI thread and rethrows what it throws.</summary>
    public static void On(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Context.Post(_ => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
        done.Wait();
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void Pump(Func<bool> until, int timeoutMs = 120_000)
    {
        var sw = Stopwatch.StartNew();
        while (!until())
        {
            Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timed out waiting for the form");
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Application.DoEvents();
    }

    public static void Wait(int ms) { var end = DateTime.Now.AddMilliseconds(ms); Pump(() => DateTime.Now >= end); }

    public static IEnumerable<Control> All(this Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(x.All()));

    public static T Find<T>(this Control root, string textStart) where T : Control =>
        root.All().OfType<T>().First(c => c.Text.TrimStart().StartsWith(textStart, StringComparison.Ordinal));

    public static void Hit(this Control c)
    {
        if (c is Button b) b.PerformClick();
        else typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });
    }

    /// <summary>Clicks the dialog's button with one of these texts (MessageBox buttons are in English under Mono).</summary>
    public static bool Press(this Form f, params string[] texts)
    {
        f.All().OfType<Button>().First(b => texts.Contains(b.Text.Replace("&", ""))).PerformClick();
        return true;
    }

    /// <summary>
    /// Answers the modal dialogs that open from now on, in order: each handler gets the dialog and
    /// returns true once it is done with it (false to be called again on the next tick).
    /// </summary>
    public static IDisposable Answer(params Func<Form, bool>[] handlers)
    {
        var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        int next = 0;
        Exception? error = null;
        bool busy = false;   // a handler that pumps must not be entered again by the next tick
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            if (next >= handlers.Length || error != null || busy) return;
            var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && !seen.Contains(f));
            if (dlg == null) return;
            // A dialog the test did not expect is closed, so the test fails instead of hanging.
            busy = true;
            try { if (handlers[next](dlg)) { seen.Add(dlg); next++; } }
            catch (Exception e) { error = new Exception($"dialog '{dlg.Text}': {e.Message}", e); dlg.DialogResult = DialogResult.Cancel; dlg.Close(); }
            finally { busy = false; }
        };
        timer.Start();
        return new Done(() =>
        {
            timer.Stop(); timer.Dispose();
            if (error != null) throw error;
            Assert.Equal(handlers.Length, next);
        });
    }

    /// <summary>Real X input on the form, as a user gives it (xdotool: pointer onto the form, then keys or clicks).</summary>
    public static void Xdo(Control over, params string[] commands)
    {
        var p = over.PointToScreen(new Point(over.Width / 2, over.Height / 3));
        using var x = Process.Start(new ProcessStartInfo("xdotool", $"mousemove {p.X} {p.Y} " + string.Join(" ", commands)) { UseShellExecute = false })!;
        Pump(() => x.HasExited, 20_000);
    }

    sealed class Done(Action a) : IDisposable { public void Dispose() => a(); }
}
