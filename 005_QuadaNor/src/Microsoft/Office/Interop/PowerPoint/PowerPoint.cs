using Microsoft.Office.Core;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.PowerPoint
{
	/// <summary>
	/// Embedded interop type: only the members declared here exist in managed code, and each DispId
	/// must match the PowerPoint type library exactly.
	/// </summary>
	[ComImport, DefaultMember("Item"), TypeIdentifier]
	[Guid("91493462-5A91-11CF-8700-00AA0060263B")]
	public interface Presentations : Collection
	{
		/// <summary>
		/// Lets foreach walk the open presentations by wrapping the COM enumerator.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		IEnumerator GetEnumerator();

		[DispId(11)]
		int Count { [MethodImpl(MethodImplOptions.InternalCall), DispId(11)] get; }

		[MethodImpl(MethodImplOptions.InternalCall), DispId(2005)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Presentation Open([In] [MarshalAs(UnmanagedType.BStr)] string FileName, [In] MsoTriState ReadOnly = MsoTriState.msoFalse, [In] MsoTriState Untitled = MsoTriState.msoFalse, [In] MsoTriState WithWindow = MsoTriState.msoTrue);
	}

	/// <summary>
	/// Only Count is declared; slides cannot be enumerated or indexed through this interface.
	/// </summary>
	[Guid("91493469-5A91-11CF-8700-00AA0060263B")]
	[ComImport, DefaultMember("Item"), TypeIdentifier]
	public interface Slides : Collection
	{
		[DispId(11)]
		int Count { [MethodImpl(MethodImplOptions.InternalCall), DispId(11)] get; }
	}

	/// <summary>
	/// Gives access to the open presentations and to Quit for closing the PowerPoint instance.
	/// </summary>
	[TypeIdentifier, DefaultMember("Name"), Guid("91493442-5A91-11CF-8700-00AA0060263B"), ComImport]
	public interface _Application
	{
		[DispId(2001)]
		Presentations Presentations { [MethodImpl(MethodImplOptions.InternalCall), DispId(2001)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		[DispId(0)]
		string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		/// <summary>
		/// Quit ends the PowerPoint process; presentations opened through it should be closed
		/// first.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(2021)]
		void Quit();
	}

	/// <summary>
	/// FullName includes the path, Name only the file name.
	/// </summary>
	[ComImport, Guid("9149349D-5A91-11CF-8700-00AA0060263B"), TypeIdentifier]
	public interface _Presentation
	{
		[DispId(2011)]
		Slides Slides { [MethodImpl(MethodImplOptions.InternalCall), DispId(2011)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		[DispId(2024)]
		string FullName { [MethodImpl(MethodImplOptions.InternalCall), DispId(2024)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(2025)]
		string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(2025)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		/// <summary>
		/// FileFormat defaults to ppSaveAsDefault; pass a specific format to convert, for example
		/// to PDF.
		/// </summary>
		[DispId(2036), MethodImpl(MethodImplOptions.InternalCall)]
		void SaveAs([In] [MarshalAs(UnmanagedType.BStr)] string FileName, [In] PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, [In] MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed);

		[DispId(2039), MethodImpl(MethodImplOptions.InternalCall)]
		void Close();
	}

	/// <summary>
	/// Common base of PowerPoint's collections; the members used are declared on each collection.
	/// </summary>
	[ComImport, Guid("91493450-5A91-11CF-8700-00AA0060263B"), TypeIdentifier]
	public interface Collection : IEnumerable
	{
	}

	/// <summary>
	/// What Presentations.Open returns and foreach yields; every member comes from _Presentation.
	/// </summary>
	[ComImport, Guid("9149349D-5A91-11CF-8700-00AA0060263B"), TypeIdentifier]
	public interface Presentation : _Presentation
	{
	}

	/// <summary>
	/// The object `new Application()` returns; CoClass sends the new to ApplicationClass, so the
	/// runtime starts PowerPoint (or attaches to the running one) by its class id.
	/// </summary>
	[ComImport, Guid("91493442-5A91-11CF-8700-00AA0060263B"), CoClass(typeof(ApplicationClass)), TypeIdentifier]
	public interface Application : _Application
	{
	}

	/// <summary>
	/// PowerPoint.Application's class id as PowerPoint's type library registers it; the
	/// constructor of a ComImport class is CoCreateInstance.
	/// </summary>
	[ComImport, Guid("91493441-5A91-11CF-8700-00AA0060263B"), ClassInterface(ClassInterfaceType.None)]
	public class ApplicationClass
	{
	}

	/// <summary>
	/// Only the default (SaveAs's default argument) and PDF are declared.
	/// </summary>
	[TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType")]
	public enum PpSaveAsFileType
	{
		ppSaveAsDefault = 11,
		ppSaveAsPDF = 32
	}
}
