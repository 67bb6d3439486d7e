/*
 * Declares the parameterless embedded interop delegate for the application's active-model-document
 * change notification; handlers return an int to the source.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
	[TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler")]
	public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();
}
