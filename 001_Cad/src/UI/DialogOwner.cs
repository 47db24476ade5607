using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PdmAddin.UI
{
    /// <summary>
    /// Привязка диалогов к главному окну приложения-хоста.
    ///
    /// После показа диалога, если владелец у него ещё не задан, владельцем через
    /// GWLP_HWNDPARENT назначается главное окно хоста (без SetParent).
    /// </summary>
    public static class DialogOwner
    {
        /// <summary>
        /// GetWindow command that returns the owner window, not the parent. A non-zero result means
        /// a native owner is already set.
        /// </summary>
        private const uint GW_OWNER = 4;
        /// <summary>
        /// When used with SetWindowLong, this index changes a top-level window's owner rather than
        /// its child parent. The window stays top-level and stays on top of the host window.
        /// </summary>
        private const int GWLP_HWNDPARENT = -8;

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        /// <summary>
        /// This entry point exists only in the 64-bit user32, so it is called only when IntPtr.Size
        /// is 8.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        // В 32-разрядном user32 SetWindowLongPtrW нет: там это SetWindowLongW.
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Источник дескриптора главного окна, задаётся хостом.
        /// </summary>
        public static Func<IntPtr> MainWindowProvider { get; set; }

        public static IntPtr MainWindow
        {
            get
            {
                // A provider that throws is treated the same as having no main window, so callers
                // only ever see IntPtr.Zero.
                try
                {
                    return MainWindowProvider == null ? IntPtr.Zero : MainWindowProvider();
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }
        }

        /// <summary>Активная форма либо главное окно хоста.</summary>
        public static IWin32Window Current
        {
            get
            {
                try
                {
                    var active = Form.ActiveForm;
                    // A form that is disposed or hidden would make a poor owner, so the code falls
                    // back to the host window instead.
                    if (active != null && !active.IsDisposed && active.Visible)
                    {
                        return active;
                    }
                }
                catch
                {
                }
                var handle = MainWindow;
                // Returns null when there is neither a usable form nor a host window. Passing null
                // to ShowDialog or MessageBox.Show means no explicit owner.
                return handle != IntPtr.Zero ? (IWin32Window)new Handle(handle) : null;
            }
        }

        /// <summary>
        /// При показе формы назначает ей владельцем главное окно хоста, если владелец
        /// не задан, и активирует форму.
        /// </summary>
        public static void Attach(Form form)
        {
            if (form == null)
            {
                return;
            }
            // The owner is set on Shown because the native handle exists by then. Each Attach call
            // adds another handler, and EnsureOwner's early returns make the repeat calls
            // harmless.
            form.Shown += delegate
            {
                try
                {
                    EnsureOwner(form);
                    form.Activate();
                }
                catch
                {
                }
            };
        }

        private static void EnsureOwner(Form form)
        {
            if (form.Owner != null)
            {
                return;
            }

            IntPtr self = form.Handle;
            if (GetWindow(self, GW_OWNER) != IntPtr.Zero)
            {
                return;
            }

            IntPtr parent = MainWindow;
            // A window cannot own itself, so the host handle is skipped when it is this same form.
            if (parent == IntPtr.Zero || parent == self)
            {
                return;
            }

            if (IntPtr.Size == 8)
                SetWindowLongPtr(self, GWLP_HWNDPARENT, parent);
            else
                SetWindowLong32(self, GWLP_HWNDPARENT, parent.ToInt32());
        }

        /// <summary>
        /// Wraps a raw HWND so that it can be passed wherever an IWin32Window owner is expected.
        /// </summary>
        private sealed class Handle : IWin32Window
        {
            public Handle(IntPtr handle)
            {
                WindowHandle = handle;
            }

            private IntPtr WindowHandle { get; }

            IntPtr IWin32Window.Handle => WindowHandle;
        }
    }
}
