/*
 * Declares the embedded interop delegate for a part document's post-save notification, taking an
 * int save type and a BSTR file name marshaled as a string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
    [TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DPartDocEvents_FileSavePostNotifyEventHandler")]
    public delegate int DPartDocEvents_FileSavePostNotifyEventHandler(int saveType, [MarshalAs(UnmanagedType.BStr)] string FileName);
}
