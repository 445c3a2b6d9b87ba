using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaLin.Tests
{
    /// <summary>
    /// Runs each test's windows on a thread of their own, with the user's data folders pointed at
    /// a temporary one, and drives the form through its own controls.
    /// </summary>
    internal static class Ui
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "solvalin-tests-" + Process.GetCurrentProcess().Id);

        static Ui()
        {
            // settings.json and Mono's user.config both live under LocalApplicationData, which
            // follows this, so a user's own files are never touched.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        }

        public static string SettingsJson => Path.Combine(Home, "data", "SolvaLin", "settings.json");

        // Mono's Windows Forms is steadiest with every window on one thread, so all tests share it.
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartUiThread();

        private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
        {
            var work = new System.Collections.Concurrent.BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var job in work.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static void Run(Action body)
        {
            Exception failure = null;
            // Each test starts with nothing saved.
            if (File.Exists(SettingsJson)) File.Delete(SettingsJson);
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try { body(); }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                    done.Set();
                }
            });
            // A window left waiting for an answer fails the test instead of stalling the run.
            if (!done.Wait(TimeSpan.FromMinutes(1))) throw new TimeoutException("The test's windows did not finish within a minute.");
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        public static void Pump(int ms = 150)
        {
            var sw = Stopwatch.StartNew();
            do { Application.DoEvents(); Thread.Sleep(10); } while (sw.ElapsedMilliseconds < ms);
        }

        public static string Csv(string text, string name = null)
        {
            var dir = Path.Combine(Home, "logs", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name ?? "log.csv");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A log with a time column in ms and the favourite channels, one row each 10 ms.</summary>
        public static string Log(int rows)
        {
            var lines = new List<string> { "Time (ms),RPM,Throttle,Knock Retard,Coolant" };
            for (int i = 0; i < rows; i++) lines.Add($"{i * 10},{1000 + i},{i % 100},{i % 7},90");
            return Csv(string.Join("\n", lines));
        }

        /// <summary>The main window as Program makes it, shown, with its startup file loaded.</summary>
        public static Form1Old Start(string path)
        {
            var form = new Form1Old(path);
            form.Show();
            Pump(400);
            return form;
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && (match == null || match(t))) return t;
                var inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        public static Chart Chart(Form f) => Find<Chart>(f);
        public static DataGridView Grid(Form f) => Find<DataGridView>(f);
        public static ChartArea Area(Form f) => Chart(f).ChartAreas["area"];

        /// <summary>Calls a control's own On… handler, as its window would on that input.</summary>
        public static void Raise(Control c, string evt, EventArgs e)
        {
            c.GetType().GetMethod("On" + evt, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)
                .Invoke(c, new object[] { e });
            Application.DoEvents();
        }

        public static void Mouse(Control c, string evt, int x, int y, MouseButtons b = MouseButtons.None, int delta = 0)
        {
            Raise(c, evt, new MouseEventArgs(b, 1, x, y, delta));
        }

        /// <summary>Pixel of a value on the chart, as the chart maps it.</summary>
        public static int Px(Axis axis, double value) => (int)Math.Round(axis.ValueToPixelPosition(value));

        /// <summary>
        /// Answers every modal window that opens while <paramref name="action"/> runs: the
        /// answer is given its caption and form, and returns the result to close it with.
        /// </summary>
        public static List<string> Answering(Func<Form, DialogResult> answer, Action action)
        {
            var seen = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !f.IsDisposed).ToList())
                {
                    seen.Add(f.Text);
                    var result = answer(f);
                    if (result != DialogResult.None) f.DialogResult = result;
                }
            };
            timer.Start();
            try { action(); Pump(); }
            finally { timer.Dispose(); }
            return seen;
        }

        /// <summary>Answers a file dialog by typing the path into its file name box and pressing its OK button; OK to a message box.</summary>
        public static Func<Form, DialogResult> FileAnswer(string path) => f =>
        {
            var name = Find<ComboBox>(f, c => c.DropDownStyle == ComboBoxStyle.DropDown);
            if (name == null) return DialogResult.OK;   // a message box on the way
            name.Text = path;
            Find<Button>(f, b => b.Text == "Open" || b.Text == "Save").PerformClick();
            return DialogResult.None;
        };

        /// <summary>Opens a log the way a user does: "Open Log…" and the file dialog.</summary>
        public static List<string> OpenLog(Form form, string path)
        {
            return Answering(FileAnswer(path), () => Find<Button>(form, b => b.Text == "Open Log…").PerformClick());
        }

        /// <summary>Pumps until the condition holds or a few seconds pass.</summary>
        public static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
            return condition();
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target is Type ? null : target, args);
        }
    }
}
