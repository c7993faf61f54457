/*
 * Holds one shared PropertyChangedEventArgs per notified property, so the downloader classes reuse
 * these instances instead of allocating one for every change. The strings must match the property
 * names exactly, because WPF bindings look properties up by name and DownloadCollection switches
 * on Complete, PercentagePrecise and Speed. Downloader and DownloadCollection draw from this
 * single set, which is why it holds names from both, such as Complete and Completed. The _state
 * entry names a private property, so bindings cannot use it.
 */
using System.ComponentModel;

internal static class PropertyNotificationArgs
{
    internal static readonly PropertyChangedEventArgs _state = new PropertyChangedEventArgs("_state");
    internal static readonly PropertyChangedEventArgs Complete = new PropertyChangedEventArgs("Complete");
    internal static readonly PropertyChangedEventArgs Completed = new PropertyChangedEventArgs("Completed");
    internal static readonly PropertyChangedEventArgs Downloading = new PropertyChangedEventArgs("Downloading");
    internal static readonly PropertyChangedEventArgs EnsureUniqueName = new PropertyChangedEventArgs("EnsureUniqueName");
    internal static readonly PropertyChangedEventArgs Failed = new PropertyChangedEventArgs("Failed");
    internal static readonly PropertyChangedEventArgs FromUrl = new PropertyChangedEventArgs("FromUrl");
    internal static readonly PropertyChangedEventArgs Idle = new PropertyChangedEventArgs("Idle");
    internal static readonly PropertyChangedEventArgs Name = new PropertyChangedEventArgs("Name");
    internal static readonly PropertyChangedEventArgs Path = new PropertyChangedEventArgs("Path");
    internal static readonly PropertyChangedEventArgs Percentage = new PropertyChangedEventArgs("Percentage");
    internal static readonly PropertyChangedEventArgs PercentagePrecise = new PropertyChangedEventArgs("PercentagePrecise");
    internal static readonly PropertyChangedEventArgs Speed = new PropertyChangedEventArgs("Speed");
    internal static readonly PropertyChangedEventArgs SpeedBytes = new PropertyChangedEventArgs("SpeedBytes");
    internal static readonly PropertyChangedEventArgs State = new PropertyChangedEventArgs("State");
    internal static readonly PropertyChangedEventArgs Status = new PropertyChangedEventArgs("Status");
    internal static readonly PropertyChangedEventArgs StatusIconResourceName = new PropertyChangedEventArgs("StatusIconResourceName");
    internal static readonly PropertyChangedEventArgs ToFolder = new PropertyChangedEventArgs("ToFolder");
    internal static readonly PropertyChangedEventArgs UseResume = new PropertyChangedEventArgs("UseResume");
}
