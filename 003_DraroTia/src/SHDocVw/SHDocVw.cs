namespace SHDocVw
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// TypeIdentifier with this scope and name makes the delegate equivalent to the interop type,
    /// so its signature must match the event.
    /// </summary>
    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler")]
    public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler([MarshalAs(UnmanagedType.IDispatch), In] object pDisp, [MarshalAs(UnmanagedType.Struct), In] ref object URL, [MarshalAs(UnmanagedType.Struct), In] ref object Flags, [MarshalAs(UnmanagedType.Struct), In] ref object TargetFrameName, [MarshalAs(UnmanagedType.Struct), In] ref object PostData, [MarshalAs(UnmanagedType.Struct), In] ref object Headers, [In, Out] ref bool Cancel);

    /// <summary>
    /// Setting Cancel to true stops the download.
    /// </summary>
    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_FileDownloadEventHandler")]
    public delegate void DWebBrowserEvents2_FileDownloadEventHandler([In] bool ActiveDocument, [In, Out] ref bool Cancel);
}
