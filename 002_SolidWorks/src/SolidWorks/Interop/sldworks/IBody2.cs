/*
 * Declares an embedded, type-equivalent COM interface for a body that exposes only a
 * BSTR-marshaled read/write Name and IsMeshBody; each member has a DispId and is implemented by
 * the runtime.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
    [TypeIdentifier]
	[ComImport]
	[Guid("3A075BFD-9962-4431-8321-7AF4903C55AD")]
	public interface IBody2
	{
		[DispId(163)]
		string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(163)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(163)]
			[param: MarshalAs(UnmanagedType.BStr)]
			[param: In]
			set;
		}

		[DispId(214)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		bool IsMeshBody();
	}
}
