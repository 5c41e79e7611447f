using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using LastSharp.Classes.Static;
using LastSharp.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LastSharp.Tests {
    /// <summary>
    /// Starts the program as its users do, works its windows on their thread and answers its
    /// message boxes.
    /// </summary>
    public static class UI {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>Texts of the message boxes shown, in order.</summary>
        public static readonly List<String> Messages = new List<String>();
        /// <summary>What the next message boxes are answered.</summary>
        public static DialogResult Answer = DialogResult.OK;

        public static String Dir {
            get { return Application.StartupPath + "/"; }
        }

        private static Thread program;
        /// <summary>A control on the program's thread.</summary>
        private static Control waker;

        [DllImport("__Internal")]
        private static extern int mono_runtime_set_main_args(int argc, String[] argv);

        /// <summary>
        /// The program finds its folder from the path it was started with; it is pointed at
        /// this folder, where the build put it, instead of the test host's.
        /// </summary>
        static UI() {
            mono_runtime_set_main_args(1, new[] {Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LastSharp.exe")});
            new Thread(AnswerMessageBoxes) {IsBackground = true}.Start();
        }

        private static void AnswerMessageBoxes() {
            var text = typeof(MessageBox).GetNestedType("MessageBoxForm", All).GetField("msgbox_text", All);
            var answered = new HashSet<Form>();

            while (true) {
                Thread.Sleep(100);
                try {
                    foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) {
                        if (f.GetType().Name != "MessageBoxForm" || !f.IsHandleCreated || !answered.Add(f)) continue;
                        lock (Messages) Messages.Add((String) text.GetValue(f));
                        f.BeginInvoke(new Action(() => f.DialogResult = Answer));
                    }
                } catch (InvalidOperationException) {}
            }
        }

        public static Boolean Shown(String part) {
            lock (Messages) return Messages.Any(m => m.Contains(part));
        }

        /// <summary>
        /// Empties the program's folders, puts the settings back to their defaults and writes a
        /// settings file with the given name/value pairs (no update check unless given).
        /// </summary>
        public static void Fresh(String file, params String[] pairs) {
            // A program that a failed test left open is ended first.
            if (program != null && program.IsAlive) {
                waker.BeginInvoke(new Action(Application.ExitThread));
                program.Join(10000);
            }
            foreach (var d in new[] {"settings", ".lib", "music", "filters"}) {
                if (Directory.Exists(Dir + d)) Directory.Delete(Dir + d, true);
            }

            typeof(GlobalSettings).TypeInitializer.Invoke(null, null);
            LastSharpForm.GettingPlaylist = LastSharpForm.Downloading = false;
            typeof(LastSharpForm).GetField("TuneInEnabled", All).SetValue(null, true);
            lock (Messages) Messages.Clear();
            Answer = DialogResult.OK;

            // A later pair overrides an earlier one of the same name.
            var settings = new XElement("settings", new XElement("CheckForUpdate", "False"));
            for (var i = 0; i < pairs.Length; i += 2) settings.SetElementValue(pairs[i], pairs[i + 1]);
            Directory.CreateDirectory(Dir + "settings");
            settings.Save(Dir + "settings/" + file);
        }

        /// <summary>Runs Program.Main with the arguments and returns the main window once it has loaded.</summary>
        public static LastSharpForm Start(params String[] args) {
            LastSharpForm form = null;
            var before = Application.OpenForms.OfType<LastSharpForm>().ToList();
            program = new Thread(() => typeof(LastSharpForm).Assembly.EntryPoint.Invoke(null, new object[] {args}));
            program.SetApartmentState(ApartmentState.STA);
            program.IsBackground = true;
            program.Start();
            var loaded = typeof(Form).GetField("is_loaded", All);
            WaitFor(() => (form = Application.OpenForms.OfType<LastSharpForm>().FirstOrDefault(f => !before.Contains(f))) != null && (Boolean) loaded.GetValue(form));
            // Mono's WindowsFormsSynchronizationContext posts through one control, made on the
            // first program's thread; each program gets its own. A thread that waits for its next
            // message at times misses the wake-up of one posted to it and sleeps until another
            // comes, as a user's mouse would bring; a timer on its thread wakes it.
            On(form, () => {
                waker = new Control();
                waker.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", All).SetValue(null, waker);
                new System.Windows.Forms.Timer {Interval = 100}.Start();
            });
            return form;
        }

        /// <summary>Closes the main window, answering its question with Yes, and waits for the program's end.</summary>
        public static void Close(Form form) {
            Answer = DialogResult.Yes;
            Wake(form);
            form.BeginInvoke(new Action(form.Close));
            // Mono may post the program's end to a window of the first program's thread, after
            // which this program would go on; once the window is gone, it is posted here.
            var post = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethods(All).First(m => m.Name == "PostMessage" && m.GetParameters().Length == 4 && m.GetParameters()[0].ParameterType == typeof(IntPtr));
            var quit = Enum.ToObject(typeof(Control).Assembly.GetType("System.Windows.Forms.Msg"), 0x12);
            for (var i = 0; i < 60 && !program.Join(500); i++) {
                if (form.IsDisposed) post.Invoke(null, new object[] {waker.Handle, quit, IntPtr.Zero, IntPtr.Zero});
            }
            Assert.True(program.Join(0), "the program did not end");
        }

        /// <summary>
        /// Under Mono the loop of a dialog closed from another thread waits for one more message
        /// before it ends; a repaint of the window gives it one.
        /// </summary>
        public static void Wake(Form form) {
            On(form, form.Invalidate);
        }

        public static void WaitFor(Func<Boolean> condition, int ms = 30000) {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!condition()) {
                if (DateTime.Now > end) throw new TimeoutException("waited in vain");
                Thread.Sleep(50);
            }
        }

        public static T On<T>(Control control, Func<T> f) {
            return (T) control.Invoke(f);
        }

        public static void On(Control control, Action a) {
            control.Invoke(a);
        }

        /// <summary>A private field of the object (or of the type, for a static field).</summary>
        public static T Get<T>(object o, String field) {
            var type = o as Type ?? o.GetType();
            return (T) type.GetField(field, All).GetValue(o is Type ? null : o);
        }

        /// <summary>Calls a private method on the window's thread.</summary>
        public static object Call(Control ui, object o, String method, params object[] args) {
            var m = o.GetType().GetMethods(All).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            return ui.Invoke(new Func<object>(() => m.Invoke(o, args)));
        }

        /// <summary>
        /// Clicks the named button or menu item of the window, without waiting, as a dialog it
        /// opens would keep the click from ending; later calls on the window run after it.
        /// </summary>
        public static void Click(Control ui, object o, String name) {
            var c = Get<object>(o, name);
            ui.BeginInvoke(new Action(() => {
                if (c is Button) ((Button) c).PerformClick();
                else ((ToolStripItem) c).PerformClick();
            }));
        }
    }
}
