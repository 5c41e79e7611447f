using System;
using System.Drawing;
using System.Windows.Forms;

namespace LastSharp.Classes.Static {
    /// <summary>
    /// Reads and changes controls on their UI thread, from whatever thread calls.
    /// </summary>
    public static class ThreadSafe {
        private static T Run<T>(Control control, Func<T> f) {
            return control.InvokeRequired ? (T) control.Invoke(f) : f();
        }

        private static void Run(Control control, Action a) {
            if (control.InvokeRequired) control.Invoke(a);
            else a();
        }

        public static String Text(Control control) {
            return Run(control, () => control.Text);
        }

        public static void Text(Control control, String text) {
            Run(control, () => control.Text = text);
        }

        /// <summary>A tray text holds at most 63 characters.</summary>
        public static void Text(NotifyIcon icon, Form form, String text) {
            Run(form, () => icon.Text = text.Length > 63 ? text.Substring(0, 63) : text);
        }

        public static int Index(ComboBox combo) {
            return Run(combo, () => combo.SelectedIndex);
        }

        public static Boolean Checked(CheckBox box) {
            return Run(box, () => box.Checked);
        }

        public static Boolean Checked(ListView list, int index) {
            return Run(list, () => list.Items[index].Checked);
        }

        public static void Checked(ListView list, int index, Boolean value) {
            Run(list, () => list.Items[index].Checked = value);
        }

        public static void SetCheckedAndColor(ListView list, int index, Boolean value, Color color) {
            Run(list, () => {
                list.Items[index].Checked = value;
                list.Items[index].ForeColor = color;
            });
        }

        public static void Enable(Control control, Boolean value) {
            Run(control, () => control.Enabled = value);
        }

        public static void Visible(Control control, Boolean value) {
            Run(control, () => control.Visible = value);
        }

        public static void Picture(PictureBox box, Image image) {
            Run(box, () => box.Image = image);
        }

        public static void BeginUpdate(ListView list) {
            Run(list, list.BeginUpdate);
        }

        public static void EndUpdate(ListView list) {
            Run(list, list.EndUpdate);
        }
    }
}
