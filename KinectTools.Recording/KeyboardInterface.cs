using System.Windows.Forms;

namespace KinectTools.Recording
{
    /// <summary>
    /// A message filter that raises GetKeyPressed for each key pressed in a window of the program's
    /// WinForms message loop, and lets the message go on.
    /// </summary>
    public class KeyboardInterface : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x100;
        private const int WM_SYSKEYDOWN = 0x104;

        public event KeyEventHandler GetKeyPressed;

        public KeyboardInterface()
        {
            // Registered for the calling thread's message loop and never removed, so the filter,
            // and whatever it calls, lives as long as that loop.
            Application.AddMessageFilter(this);
        }

        public bool PreFilterMessage(ref Message m)
        {
            if ((m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN) && GetKeyPressed != null)
            {
                // KeyData includes the held modifiers, so Shift+F9 does not equal F9.
                GetKeyPressed(this, new KeyEventArgs((Keys)(int)m.WParam | Control.ModifierKeys));
            }
            // false passes the message on to the window.
            return false;
        }
    }
}
