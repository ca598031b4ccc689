/*
 * Declares three payload classes: an I/O outcome with a follow-up action, an empty dirty-flag
 * signal, and a string-keyed device dictionary.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using MapRouter.Base;

namespace MapRouter.ViewModel
{
    public class IOCompletedNotification
    {
        public bool success;
        public Action nextAction;
    }

    public class DirtyFlagChangedNotification
    {
    }

    public class NetworkDevicesChangedNotification
    {
        /// <summary>
        /// Stays null unless the creator assigns a dictionary, so readers should check for null.
        /// </summary>
        public Dictionary<string, NetworkDevice> networkDevices = null;
    }
}
