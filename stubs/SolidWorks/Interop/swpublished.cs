// Stand-in for SolidWorks.Interop.swpublished: the add-in interface SolidWorks calls on a loaded add-in.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}
