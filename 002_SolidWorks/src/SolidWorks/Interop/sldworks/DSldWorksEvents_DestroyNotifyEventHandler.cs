/*
 * Declares the parameterless embedded interop delegate for the application's destroy notification;
 * handlers return an int to the event source.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
	[TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DSldWorksEvents_DestroyNotifyEventHandler")]
	public delegate int DSldWorksEvents_DestroyNotifyEventHandler();
}
