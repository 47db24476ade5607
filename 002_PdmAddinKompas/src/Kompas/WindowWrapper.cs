using System;
using System.Windows.Forms;

namespace PdmAddin.Kompas
{
    /// <summary>Окно по дескриптору (главное окно КОМПАС) как владелец диалогов.</summary>
    internal sealed class WindowWrapper : IWin32Window
    {
        /// <summary>
        /// The handle is stored as given and is not checked, so a dialog owned by it follows
        /// whatever window it names.
        /// </summary>
        public WindowWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
