/*
 * Declares the embedded interop delegate for a part document's destroy notification; it takes an
 * int destroy type and returns an int.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
    [TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DPartDocEvents_DestroyNotify2EventHandler")]
    public delegate int DPartDocEvents_DestroyNotify2EventHandler(int DestroyType);
}
