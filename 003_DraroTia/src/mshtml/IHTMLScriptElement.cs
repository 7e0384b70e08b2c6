namespace mshtml
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Only the text property is declared. The GUID and DispId 1006 must match the COM interface.
    /// </summary>
    [ComImport, Guid("3050F28B-98B5-11CF-BB82-00AA00BDCE0B"), TypeIdentifier]
    public interface IHTMLScriptElement
    {
        [DispId(1006)]
        string text { [return: MarshalAs(UnmanagedType.BStr)][DispId(1006), MethodImpl(MethodImplOptions.InternalCall)] get; [param: MarshalAs(UnmanagedType.BStr), In][DispId(1006), MethodImpl(MethodImplOptions.InternalCall)] set; }
    }
}
