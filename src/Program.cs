/*
 * Runs the main LastSharp window as a Windows Forms application; arguments such as "/s my
 * file.xml" first set GlobalSettings.SettingsFile to "my file.xml", the rest joined by spaces, and
 * a lone "/s" is ignored.
 */
using System;
using System.Windows.Forms;
using LastSharp.Classes.Static;
using LastSharp.Forms;

namespace LastSharp {
    static class Program {
        /// <summary>
        /// "/s NAME" reads and saves "settings/NAME" instead of "settings/settings.xml".
        /// </summary>
        [STAThread]
        static void Main(String[] args) {
            if (args.Length >= 2 && args[0] == "/s")
                GlobalSettings.SettingsFile = String.Join(" ", args, 1, args.Length - 1);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LastSharpForm());
        }
    }
}
