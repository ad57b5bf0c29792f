using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace IxleBex
{
    /// <summary>
    /// Tells Windows not to start AutoPlay for the given content types (the device's firmware shows
    /// up as a CD drive). Windows asks the handler it finds in the Running Object Table under the
    /// QueryCancelAutoPlay class moniker.
    /// </summary>
    [ComVisible(true)]
    class Autoplay : IQueryCancelAutoPlay
    {
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int ROTFLAGS_REGISTRATIONKEEPSALIVE = 1;
        private static Guid _clsidQueryCancelAutoPlay = new Guid("331F1768-05A9-4ddd-B86E-DAE34DDC998A");

        public static Autoplay Instance { get; } = new Autoplay();

        private AutorunContent _preventedContent = AutorunContent.None;
        private int _rotCookie;

        private Autoplay() { }

        /// <summary>
        /// Cancels AutoPlay for this content from now on; registers the handler on first use.
        /// </summary>
        public void PreventAutoPlay(AutorunContent content)
        {
            _preventedContent |= content;
            if (_rotCookie != 0) return;

            try
            {
                Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out var rot));
                Marshal.ThrowExceptionForHR(CreateClassMoniker(ref _clsidQueryCancelAutoPlay, out var moniker));
                _rotCookie = rot.Register(ROTFLAGS_REGISTRATIONKEEPSALIVE, this, moniker);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to register the AutoPlay handler", true);
            }
        }

        public int AllowAutoPlay(string pszPath, AutorunContent dwContentType, string pszLabel, int dwSerialNumber)
            => (dwContentType & _preventedContent) != 0 ? S_FALSE : S_OK;

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable rot);

        [DllImport("ole32.dll")]
        private static extern int CreateClassMoniker([In] ref Guid clsid, out IMoniker moniker);
    }
}
