/*
 * Task pane content that SolidWorks creates through its ProgId: a tab control that fills the pane,
 * with a PDM browser tab and an assembly composition tab. The child controls are built here but
 * stay uninitialised until SwAddin calls their Initialize methods after AddControl returns.
 */
using System;
using System.Windows.Forms;

namespace PdmAddin.UI
{
    /// <summary>
    /// Главный Task Pane PDM: две вкладки — PDM-браузер и состав текущей сборки.
    /// </summary>
    [System.Runtime.InteropServices.Guid("9F1A2B3C-4D5E-4F60-8172-93A4B5C6D7E8")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ProgId("PdmAddin.MainTaskPaneControl")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    public class MainTaskPaneControl : UserControl
    {
        /// <summary>
        /// Exposed so the add-in can pass in the API, workspace and CAD host after construction;
        /// they are set only in the constructor.
        /// </summary>
        public PdmBrowserControl PdmBrowser { get; }
        public BomTreeControl BomTree { get; }

        public MainTaskPaneControl()
        {
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            // Dpi scaling from a 6x13 design base lets the pane and its children scale on high-DPI
            // displays.
            AutoScaleMode = AutoScaleMode.Dpi;
            Dock = DockStyle.Fill;

            var tabControl = new TabControl { Dock = DockStyle.Fill };
            var pdmTab = new TabPage("PDM");
            PdmBrowser = new PdmBrowserControl { Dock = DockStyle.Fill };
            var bomTab = new TabPage("Состав сборки");
            BomTree = new BomTreeControl { Dock = DockStyle.Fill };

            pdmTab.Controls.Add(PdmBrowser);
            bomTab.Controls.Add(BomTree);
            tabControl.TabPages.Add(pdmTab);
            tabControl.TabPages.Add(bomTab);
            Controls.Add(tabControl);
        }
    }
}
