/*
 * Declares the embedded interop delegate for the application's file-close notification, taking a
 * BSTR file name marshaled as a string and an int reason.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
	[TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DSldWorksEvents_FileCloseNotifyEventHandler")]
	public delegate int DSldWorksEvents_FileCloseNotifyEventHandler([MarshalAs(UnmanagedType.BStr)] string FileName, int reason);
}
