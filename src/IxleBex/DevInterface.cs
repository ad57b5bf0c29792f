/*
 * Contracts between UI pages and a connected device: a page is started with an IZalteroDev and
 * stopped later, and the device reports property changes through INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace IxleBex
{
    interface IPageViewModel
    {
        string Name { get; }
        string Description { get; }
        string Avatar { get; }
        bool ValidOnDisconnected { get; }
        bool IsVisible { get; }
        bool IsActive { get; set; }
        bool IsMaximized { get; set; }

        void Start(IZalteroDev device);
        void Stop();
    }

    interface IZalteroDev : INotifyPropertyChanged
    {
        string DevName { get; }
        string DeviceId { get; }
        string Avatar { get; }
        bool IsVisible { get; }

        bool IsDirty { get; }
        bool IsFirstCheckDone { get; }
        List<Notice> NoticeList { get; set; }
    }
}
