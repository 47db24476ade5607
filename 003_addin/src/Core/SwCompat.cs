/*
 * Returns the application's active document as IModelDoc2, or null when it is not one; the
 * argument must be a SldWorks object.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.Core
{
    /// <summary>
    /// Обёртки над вызовами SolidWorks.
    /// </summary>
    public static class SwCompat
    {
        public static IModelDoc2 GetActiveDoc(object swApp)
        {
            return ((SldWorks)swApp).ActiveDoc as IModelDoc2;
        }
    }
}
