using Microsoft.Office.Core;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Embedded interop type for Word; each DispId and the parameter order must match the Word type
    /// library, since calls bind by position.
    /// </summary>
    [ComImport, Guid("0002096C-0000-0000-C000-000000000046"), DefaultMember("Item"), TypeIdentifier]
    public interface Documents : IEnumerable
    {
        /// <summary>
        /// Lets foreach walk the open documents through the COM enumerator.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        IEnumerator GetEnumerator();

        [DispId(2)]
        int Count { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// Every argument is a ref object because Word takes VARIANTs; pass Type.Missing for the
        /// optional ones to keep Word's defaults. FileName must be a full path held in an object
        /// local, since ref cannot bind to a literal.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x13)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Document Open([In, MarshalAs(UnmanagedType.Struct)] ref object FileName, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object ConfirmConversions, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object ReadOnly, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object AddToRecentFiles, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object PasswordDocument, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object PasswordTemplate, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Revert, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object WritePasswordDocument, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object WritePasswordTemplate, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Format, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Encoding, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Visible, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object OpenAndRepair, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object DocumentDirection, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object NoEncodingDialog, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object XMLTransform);
    }

    /// <summary>
    /// Gives access to Documents and Quit for driving a Word instance.
    /// </summary>
    [Guid("00020970-0000-0000-C000-000000000046"), TypeIdentifier, DefaultMember("Name"), ComImport]
    public interface _Application
    {
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(6)]
        Documents Documents { [MethodImpl(MethodImplOptions.InternalCall), DispId(6)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Quit ends the Word process; pass a SaveChanges value so Word does not stop to ask about
        /// unsaved documents.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x451)]
        void Quit([Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveChanges, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object OriginalFormat, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object RouteDocument);
    }

    [TypeIdentifier, Guid("0002096B-0000-0000-C000-000000000046"), DefaultMember("Name"), ComImport]
    public interface _Document
    {
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x1d)]
        string FullName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x1d)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Close shares DispId 0x451 with Application.Quit; the two live on different interfaces,
        /// so they do not clash.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x451)]
        void Close([Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveChanges, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object OriginalFormat, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object RouteDocument);
        /// <summary>
        /// SaveAs2 takes the same VARIANT ref arguments as Open; FileFormat picks the output type,
        /// and any argument left as Type.Missing keeps Word's default.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x238)]
        void SaveAs2([Optional, In, MarshalAs(UnmanagedType.Struct)] ref object FileName, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object FileFormat, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object LockComments, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Password, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object AddToRecentFiles, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object WritePassword, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object ReadOnlyRecommended, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object EmbedTrueTypeFonts, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveNativePictureFormat, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveFormsData, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveAsAOCELetter, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Encoding, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object InsertLineBreaks, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object AllowSubstitutions, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object LineEnding, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object AddBiDiMarks, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object CompatibilityMode);
    }

    /// <summary>
    /// The object `new Application()` returns; CoClass sends the new to ApplicationClass, so the
    /// runtime starts Word (or attaches to a running Word) by its class id.
    /// </summary>
    [ComImport, Guid("00020970-0000-0000-C000-000000000046"), CoClass(typeof(ApplicationClass)), TypeIdentifier]
    public interface Application : _Application
    {
    }

    /// <summary>
    /// Word.Application's class id as Word's type library registers it; a ComImport class has no
    /// members of its own, its constructor is CoCreateInstance.
    /// </summary>
    [ComImport, Guid("000209FF-0000-0000-C000-000000000046"), ClassInterface(ClassInterfaceType.None)]
    public class ApplicationClass
    {
    }

    /// <summary>
    /// What Documents.Open returns and foreach yields; every member comes from _Document.
    /// </summary>
    [ComImport, Guid("0002096B-0000-0000-C000-000000000046"), TypeIdentifier]
    public interface Document : _Document
    {
    }

    /// <summary>
    /// Only the PDF format is declared; it goes to SaveAs2 as FileFormat.
    /// </summary>
    [TypeIdentifier("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdSaveFormat")]
    public enum WdSaveFormat
    {
        wdFormatPDF = 17
    }
}
