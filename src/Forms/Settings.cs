using System;
using System.Windows.Forms;

namespace LastSharp.Forms {
    public class Settings : Form {
        public static Settings Create() {
            throw new NotImplementedException();
        }
    }
}
