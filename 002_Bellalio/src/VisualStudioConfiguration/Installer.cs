using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Setup.Configuration;

namespace VisualStudioConfiguration
{
	/// <summary>
	/// Enumerates instances of installed products.
	/// </summary>
	/// <remarks>
	/// Implemented by Microsoft.VisualStudio.Setup.Configuration.dll
	/// </remarks>
	[ComImport]
	[Guid("6380BCFF-41D3-4B2E-8B2E-BF8A6810C848")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IEnumSetupInstances
	{
		/// <summary>
		/// For a COM IUnknown interface, member order is the vtable order. Reordering or inserting
		/// members makes calls land on the wrong native method. The caller allocates rgelt with at
		/// least celt slots. pceltFetched reports how many were filled, and a count below celt
		/// means the enumeration has ended.
		/// </summary>
		void Next(
			[In, MarshalAs(UnmanagedType.U4)] int celt,
			[Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Interface)] ISetupInstance[] rgelt,
			[Out, MarshalAs(UnmanagedType.U4)] out int pceltFetched);

		/// <summary>
		/// This moves past celt instances without returning them.
		/// </summary>
		void Skip(
			[In, MarshalAs(UnmanagedType.U4)] int celt);

		/// <summary>
		/// This restarts the enumeration from the first instance.
		/// </summary>
		void Reset();

		/// <summary>
		/// Returns a second enumerator whose position is independent of this one.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Interface)]
		IEnumSetupInstances Clone();
	}

	/// <summary>
	/// Provides information about a package (component).
	/// </summary>
	[ComImport]
	[Guid("DA8D8A16-B2B6-4487-A2F1-594CCCCD6BF5")]
	[SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypeShouldBeComVisible", Justification = "<Pending>")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISetupPackageReference
	{
		/// <summary>
		/// As above, the declaration order of these getters must match the native vtable.
		/// </summary>
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetId();

		[return: MarshalAs(UnmanagedType.BStr)]
		string GetVersion();

		[return: MarshalAs(UnmanagedType.BStr)]
		string GetChip();

		[return: MarshalAs(UnmanagedType.BStr)]
		string GetLanguage();

		[return: MarshalAs(UnmanagedType.BStr)]
		string GetBranch();

		/// <summary>
		/// On a variable of this interface type, GetType() calls this COM method and returns a
		/// string, not the object's runtime Type.
		/// </summary>
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetType();

		[return: MarshalAs(UnmanagedType.BStr)]
		string GetUniqueId();

		/// <summary>
		/// VARIANT_BOOL uses -1 for true and 0 for false. The marshaller converts it to bool.
		/// </summary>
		[return: MarshalAs(UnmanagedType.VariantBool)]
		bool GetIsExtension();
	}

	/// <summary>
	/// Provides access to localized property values.
	/// </summary>
	[ComImport]
	[Guid("C601C175-A3BE-44BC-91F6-4568D230FC83")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISetupPropertyStore
	{
		/// <summary>
		/// The native SAFEARRAY of BSTR is marshalled into a managed string array.
		/// </summary>
		[return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
		string[] GetNames();

		/// <summary>
		/// The VARIANT result arrives as object, and its runtime type depends on the property asked
		/// for.
		/// </summary>
		object GetValue(
			[In, MarshalAs(UnmanagedType.LPWStr)] string pwszName);
	}

	/// <summary>
	/// Indicates the state of an instance.
	/// </summary>
	[Flags]
	public enum InstanceState : uint
	{
		/// <summary>
		/// No state information available.
		/// </summary>
		None = 0,

		/// <summary>
		/// The instance installation path exists.
		/// </summary>
		Local = 1,

		/// <summary>
		/// A product is registered to the instance.
		/// </summary>
		Registered = 2,

		/// <summary>
		/// No reboot is required for the instance.
		/// </summary>
		NoRebootRequired = 4,

		/// <summary>
		/// No errors were reported for the instance.
		/// </summary>
		NoErrors = 8,

		/// <summary>
		/// The instance represents a complete install.
		/// </summary>
		Complete = uint.MaxValue,
	}
}
