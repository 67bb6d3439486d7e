/*
 * Declares the embedded interop delegate for the application's document-load notification; the
 * document title and path arrive as BSTRs marshaled to managed strings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
    [TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DSldWorksEvents_DocumentLoadNotify2EventHandler")]
	public delegate int DSldWorksEvents_DocumentLoadNotify2EventHandler([MarshalAs(UnmanagedType.BStr)] string docTitle, [MarshalAs(UnmanagedType.BStr)] string docPath);
}
