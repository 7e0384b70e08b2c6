namespace mshtml
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Only the text property is declared. The GUID and DispId 1006 must match the COM interface.
    /// The gap stands for the six slots of src, htmlFor and event before it, and its setter comes
    /// before its getter, as in the COM interface's table.
    /// </summary>
    [ComImport, Guid("3050F28B-98B5-11CF-BB82-00AA00BDCE0B"), TypeIdentifier]
    public interface IHTMLScriptElement
    {
        void _VtblGap1_6();
        [DispId(1006)]
        string text { [param: MarshalAs(UnmanagedType.BStr), In][DispId(1006), MethodImpl(MethodImplOptions.InternalCall)] set; [return: MarshalAs(UnmanagedType.BStr)][DispId(1006), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
