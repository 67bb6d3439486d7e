/*
 * Declares the parameterless embedded interop delegate for a part document's modify notification;
 * handlers return an int to the event source.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
    [TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DPartDocEvents_ModifyNotifyEventHandler")]
    public delegate int DPartDocEvents_ModifyNotifyEventHandler();
}
