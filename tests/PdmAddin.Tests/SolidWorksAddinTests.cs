/*
 * Drives the add-in through a SolidWorks stub in the order a host would: connect, check the
 * command group and task pane it registered, run the login command while an idle handler cancels
 * the login window, then disconnect and check that everything it registered is gone.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PdmAddin.UI;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace PdmAddin.Tests
{
    /// <summary>Надстройка SolidWorks запускается в заглушке SolidWorks так же, как в SolidWorks.</summary>
    public class SolidWorksAddinTests
    {
        [Fact]
        public void AddinConnectsRunsCommandAndDisconnects()
        {
            var app = new SwApplication();
            var addin = new SwAddin();
            Assert.True(addin.ConnectToSW(app, 42));
            Assert.Same(addin, app.AddinCallbacks);

            SwCommandGroup group = app.Commands.Groups[5001];
            Assert.Equal("PDM", group.Title);
            Assert.True(group.IsActive && group.HasMenu && group.HasToolbar);
            Assert.Equal(new[] { "OnLogin", "OnSaveToPdm", "OnCheckout", "OnCheckin", "OnReloadModel", "OnFileInfo", "OnCacheMonitor" },
                group.Items.Select(i => i.Callback));
            // Each enable method is the callback name plus "Enable", e.g. OnLogin gives
            // OnLoginEnable.
            Assert.All(group.Items, i => Assert.Equal(i.Callback + "Enable", i.EnableMethod));
            Assert.All(group.Items, i => Assert.Equal(1, i.EnableState()));

            var pane = Assert.IsType<MainTaskPaneControl>(Assert.Single(app.TaskpaneViews).Control);
            var tabs = pane.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().ToList();
            Assert.Contains(tabs, t => t.Controls.Contains(pane.PdmBrowser));
            Assert.Contains(tabs, t => t.Text == "Состав сборки" && t.Controls.Contains(pane.BomTree));

            // «Войти в PDM»: пункт вызывает OnLogin надстройки, та показывает окно входа (закрываем его «Отменой»).
            string shown = null;
            // The login window is modal, so Run blocks; Idle fires inside its message loop, and
            // setting DialogResult closes the window. Idle events before the form opens are
            // ignored.
            EventHandler cancel = (s, e) =>
            {
                var form = Application.OpenForms.OfType<LoginForm>().FirstOrDefault();
                if (form == null) return;
                shown = form.Text;
                form.DialogResult = DialogResult.Cancel;
            };
            // The finally keeps the handler from outliving this test.
            Application.Idle += cancel;
            try { Assert.True(group.Items[0].Run()); }
            finally { Application.Idle -= cancel; }
            // shown stays null if the window never opened.
            Assert.Equal("Вход в PDM", shown);

            Assert.True(addin.DisconnectFromSW());
            Assert.Empty(app.Commands.Groups);
            Assert.Empty(app.TaskpaneViews);
        }
    }
}
