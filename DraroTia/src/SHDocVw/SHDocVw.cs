/*
 * Declares the part of the web browser control's COM event interface that LoginForm hooks: a
 * dispatch interface with two events, their delegate types, and an event interface that ties them
 * together. ComAwareEventInfo reads ComEventInterface to connect a delegate to the ActiveX
 * object's event source. TypeIdentifier marks each type for type equivalence with the browser's
 * own definitions.
 */
namespace SHDocVw
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The parameter list and marshaling must match BeforeNavigate2 in the interface below; URL and
    /// the other ref objects arrive as VARIANTs.
    /// </summary>
    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler")]
    public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler([MarshalAs(UnmanagedType.IDispatch), In] object pDisp, [MarshalAs(UnmanagedType.Struct), In] ref object URL, [MarshalAs(UnmanagedType.Struct), In] ref object Flags, [MarshalAs(UnmanagedType.Struct), In] ref object TargetFrameName, [MarshalAs(UnmanagedType.Struct), In] ref object PostData, [MarshalAs(UnmanagedType.Struct), In] ref object Headers, [In, Out] ref bool Cancel);

    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_FileDownloadEventHandler")]
    public delegate void DWebBrowserEvents2_FileDownloadEventHandler([In] bool ActiveDocument, [In, Out] ref bool Cancel);

    /// <summary>
    /// The browser's event source interface, with only the two events that the form handles.
    /// </summary>
    [ComImport, Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    public interface DWebBrowserEvents2
    {
        /// <summary>
        /// The browser calls the sink by these dispatch ids, so 250 and 270 must stay paired with
        /// these two events.
        /// </summary>
        [DispId(250)]
        void BeforeNavigate2([MarshalAs(UnmanagedType.IDispatch), In] object pDisp, [MarshalAs(UnmanagedType.Struct), In] ref object URL, [MarshalAs(UnmanagedType.Struct), In] ref object Flags, [MarshalAs(UnmanagedType.Struct), In] ref object TargetFrameName, [MarshalAs(UnmanagedType.Struct), In] ref object PostData, [MarshalAs(UnmanagedType.Struct), In] ref object Headers, [In, Out] ref bool Cancel);
        [DispId(270)]
        void FileDownload([In] bool ActiveDocument, [In, Out] ref bool Cancel);
    }

    /// <summary>
    /// The events of DWebBrowserEvents2, hooked through ComAwareEventInfo.
    /// </summary>
    [ComEventInterface(typeof(DWebBrowserEvents2), typeof(DWebBrowserEvents2)), TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_Event")]
    public interface DWebBrowserEvents2_Event
    {
        /// <summary>
        /// Event names must match the method names of DWebBrowserEvents2 for the connection to find
        /// them.
        /// </summary>
        event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
        event DWebBrowserEvents2_FileDownloadEventHandler FileDownload;
    }
}
