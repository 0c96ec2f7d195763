// Stand-in for the device's Microsoft.WindowsCE.Forms: the soft keyboard (InputPanel) as the program
// uses it. There is no soft keyboard here; while enabled, a band at the bottom of the screen's
// working area counts as covered by it.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public class InputPanel : Component
    {
        private const int KeyboardHeight = 80;

        private bool enabled;

        public event EventHandler EnabledChanged;

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value) return;
                enabled = value;
                if (EnabledChanged != null) EnabledChanged(this, EventArgs.Empty);
            }
        }

        public Rectangle VisibleDesktop
        {
            get
            {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                if (enabled) area.Height -= KeyboardHeight;
                return area;
            }
        }
    }
}
