// Stand-in for the SOLIDWORKS add-in interface (SolidWorks.Interop.swpublished) that the host calls.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}
