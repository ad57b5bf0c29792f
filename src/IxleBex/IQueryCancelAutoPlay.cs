/*
 * Declares for COM interop an IUnknown-based interface with a fixed Guid, whose one method
 * receives the path, content type, label and serial number of an AutoPlay event.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace IxleBex
{
    /// <summary>
    /// Represents an AutoPlay query handler.
    /// </summary>
    [ComImport,
     Guid( "DDEFE873-6997-4e68-BE26-39B633ADBE12" ),
     InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    public interface IQueryCancelAutoPlay
    {
        /// <summary>
        /// PreserveSig hands back the raw HRESULT as an int instead of turning failures into
        /// exceptions.
        /// </summary>
        [MethodImpl( MethodImplOptions.PreserveSig )]
        int AllowAutoPlay(
            [MarshalAs( UnmanagedType.LPWStr )] string pszPath,
            [MarshalAs( UnmanagedType.U4 )] AutorunContent dwContentType,
            [MarshalAs( UnmanagedType.LPWStr )] string pszLabel,
            [MarshalAs( UnmanagedType.U4 )] int dwSerialNumber );
    }
}
