/*
 * Keeps one PDM panel window per library in a static field. ShowPanel creates the form on first
 * use or after disposal, lets the caller configure the browser and starts its loading. It then
 * shows or activates the window. Closing through the window's close button only hides it, keeping
 * the browser and its data, and CloseForUnload really closes and disposes it.
 */
using System;
using System.Windows.Forms;
using PdmAddin.UI;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// «Панель PDM» — немодальное окно с браузером PDM над главным окном КОМПАС. Одно на библиотеку:
    /// браузер настраивается при создании окна; крестик окно прячет, закрывает его только выгрузка библиотеки.
    /// </summary>
    internal sealed class KompasPanelForm : Form
    {
        private static KompasPanelForm _instance;
        private readonly PdmBrowserControl _browser = new PdmBrowserControl();
        /// <summary>
        /// Set only by CloseForUnload so OnFormClosing lets the close go through.
        /// </summary>
        private bool _unloading;

        private KompasPanelForm()
        {
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Панель PDM";
            Width = 380;
            Height = 620;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            DialogOwner.Attach(this);
            Controls.Add(_browser);
        }

        /// <summary>Окно панели показано (галочка у команды меню).</summary>
        public static bool IsShown => _instance != null && !_instance.IsDisposed && _instance.Visible;

        /// <summary>Браузер уже созданной панели; <c>null</c> — панель ещё не открывали.</summary>
        public static PdmBrowserControl ExistingBrowser
            => _instance == null || _instance.IsDisposed ? null : _instance._browser;

        public static void ShowPanel(IntPtr ownerHwnd, Action<PdmBrowserControl> configure)
        {
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new KompasPanelForm();
                // Configuration runs before LoadAsync so the first load already uses it; an
                // existing panel is not reconfigured.
                configure?.Invoke(_instance._browser);
                // The load task is not awaited, so ShowPanel returns while it runs.
                _ = _instance._browser.LoadAsync();
            }
            if (_instance.Visible)
            {
                _instance.Activate();
                return;
            }
            // A zero handle shows the panel without an owner.
            _instance.Show(ownerHwnd == IntPtr.Zero ? null : new WindowWrapper(ownerHwnd));
        }

        public static void CloseForUnload()
        {
            var panel = _instance;
            // The field is cleared first so a later ShowPanel builds a new panel.
            _instance = null;
            if (panel == null || panel.IsDisposed) return;
            panel._unloading = true;
            panel.Close();
            panel.Dispose();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close before unload becomes Hide, so ShowPanel later shows the same instance;
            // other close reasons go through normally.
            if (!_unloading && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
