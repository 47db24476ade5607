using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using KompasStandIn;
using KompasStandIn.Host;
using PdmAddin.UI;
using Xunit;

namespace PdmAddin.Tests
{
    /// <summary>Библиотека PDM подключается в заменителе КОМПАС-3D так же, как в КОМПАС.</summary>
    public class KompasLibraryTests
    {
        /// <summary>
        /// These are the tags expected on the library menu items and toolbar buttons, in this
        /// order; DocumentCommands lists the ones that need an open document.
        /// </summary>
        private static readonly int[] Commands = { 1, 2, 3, 4, 5, 6, 7, 8, 99 };
        private static readonly int[] DocumentCommands = { 3, 4, 5, 6, 7 };

        /// <summary>
        /// An existing XDG_DATA_HOME is left as it is, and only an empty or missing one is
        /// redirected to a shared temp folder.
        /// </summary>
        public KompasLibraryTests()
        {
            // Журнал и рабочий набор библиотеки — не в данных пользователя.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_DATA_HOME")))
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "pdm-tests-data"));
        }

        [Fact]
        public void LibraryLoadsInKompasAndShowsPanel()
        {
            var dir = Path.Combine(Path.GetTempPath(), "kompas-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var part = Path.Combine(dir, "Деталь.m3d");
            File.WriteAllText(part, "{ \"Marking\": \"АБВ.001\", \"Name\": \"Деталь\" }");
            // The library DLL is taken from the folder the test assembly runs from.
            var library = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PdmAddin.Kompas.dll");
            try
            {
                using (var host = new KompasHostForm(new KompasApplication(), library, new string[0]))
                {
                    host.Show();
                    Assert.True(host.Initialized);
                    var items = host.LibraryMenu.DropDownItems.OfType<ToolStripMenuItem>().ToList();
                    // Comparing whole sequences checks both which commands exist and their order.
                    Assert.Equal(Commands, items.Select(i => (int)i.Tag));
                    Assert.Equal(Commands, host.Toolbar.Items.Cast<ToolStripItem>().Select(i => (int)i.Tag));

                    // Без документа команды над документом недоступны и называют причину.
                    host.RefreshCommandStates();
                    foreach (var item in items)
                    {
                        bool needsDocument = DocumentCommands.Contains((int)item.Tag);
                        // Commands outside DocumentCommands stay enabled with no tooltip, while
                        // the document ones are disabled and show the no-document reason.
                        Assert.Equal(!needsDocument, item.Enabled);
                        Assert.Equal(needsDocument ? "Нет открытого документа" : null, item.ToolTipText);
                    }
                    Assert.NotNull(host.OpenDocument(part));
                    host.RefreshCommandStates();
                    Assert.All(items, i => Assert.True(i.Enabled));

                    // «Панель PDM»: окно с браузером, у команды — галочка.
                    items[0].PerformClick();
                    // items[0] carries tag 1, the panel command; Single fails if the click opened
                    // no panel or more than one.
                    var panel = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Панель PDM");
                    Assert.True(panel.Visible);
                    Assert.Single(panel.Controls.OfType<PdmBrowserControl>());
                    host.RefreshCommandStates();
                    Assert.True(items[0].Checked);

                    // Закрытие КОМПАС выгружает библиотеку, и она закрывает панель.
                    host.Close();
                    Assert.Null(host.Library);
                    Assert.True(panel.IsDisposed);
                    Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Text == "Панель PDM");
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
