namespace FenteVel.Properties
{
    using System;

    /// <summary>
    /// Strongly-typed access to Resources.resx, in the form the Visual Studio generator writes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("FenteVel.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string AllFiles
        {
            get { return ResourceManager.GetString("AllFiles", resourceCulture); }
        }

        internal static string AppMessageBoxTitle
        {
            get { return ResourceManager.GetString("AppMessageBoxTitle", resourceCulture); }
        }

        internal static string AppTitleDirect
        {
            get { return ResourceManager.GetString("AppTitleDirect", resourceCulture); }
        }

        internal static string ButtonLabelBack
        {
            get { return ResourceManager.GetString("ButtonLabelBack", resourceCulture); }
        }

        internal static string ButtonLabelFinish
        {
            get { return ResourceManager.GetString("ButtonLabelFinish", resourceCulture); }
        }

        internal static string ButtonLabelNext
        {
            get { return ResourceManager.GetString("ButtonLabelNext", resourceCulture); }
        }

        internal static string ButtonLabelRefresh
        {
            get { return ResourceManager.GetString("ButtonLabelRefresh", resourceCulture); }
        }

        internal static string BytesDoneProgress
        {
            get { return ResourceManager.GetString("BytesDoneProgress", resourceCulture); }
        }

        internal static string ConfirmDfu
        {
            get { return ResourceManager.GetString("ConfirmDfu", resourceCulture); }
        }

        internal static string DfuDevicesFound
        {
            get { return ResourceManager.GetString("DfuDevicesFound", resourceCulture); }
        }

        internal static string DfuFiles
        {
            get { return ResourceManager.GetString("DfuFiles", resourceCulture); }
        }

        internal static string DownloadingFirmware
        {
            get { return ResourceManager.GetString("DownloadingFirmware", resourceCulture); }
        }

        internal static string EnterDfuModeFailed
        {
            get { return ResourceManager.GetString("EnterDfuModeFailed", resourceCulture); }
        }

        internal static string EnterFirmwareUpdateModeFailed
        {
            get { return ResourceManager.GetString("EnterFirmwareUpdateModeFailed", resourceCulture); }
        }

        internal static string FirmwareDowngradeWarning
        {
            get { return ResourceManager.GetString("FirmwareDowngradeWarning", resourceCulture); }
        }

        internal static string FirmwareDownloadFailed
        {
            get { return ResourceManager.GetString("FirmwareDownloadFailed", resourceCulture); }
        }

        internal static string FirmwareUpdateCompleted
        {
            get { return ResourceManager.GetString("FirmwareUpdateCompleted", resourceCulture); }
        }

        internal static string FirmwareUpdateStartFailed
        {
            get { return ResourceManager.GetString("FirmwareUpdateStartFailed", resourceCulture); }
        }

        internal static string HeadsetConnectionNeeded
        {
            get { return ResourceManager.GetString("HeadsetConnectionNeeded", resourceCulture); }
        }

        internal static string IncompatibleDfuFile
        {
            get { return ResourceManager.GetString("IncompatibleDfuFile", resourceCulture); }
        }

        internal static string InvalidDfuFile
        {
            get { return ResourceManager.GetString("InvalidDfuFile", resourceCulture); }
        }

        internal static string MessageBoxTitle
        {
            get { return ResourceManager.GetString("MessageBoxTitle", resourceCulture); }
        }

        internal static string MultipleDfuDevicesFound
        {
            get { return ResourceManager.GetString("MultipleDfuDevicesFound", resourceCulture); }
        }

        internal static string NoDfuDevicesFound
        {
            get { return ResourceManager.GetString("NoDfuDevicesFound", resourceCulture); }
        }

        internal static string NothingToUpdate
        {
            get { return ResourceManager.GetString("NothingToUpdate", resourceCulture); }
        }

        internal static string ReconfiguringDevice
        {
            get { return ResourceManager.GetString("ReconfiguringDevice", resourceCulture); }
        }

        internal static string RestoringDevice
        {
            get { return ResourceManager.GetString("RestoringDevice", resourceCulture); }
        }

        internal static string SelectedDfuDeviceNotPresent
        {
            get { return ResourceManager.GetString("SelectedDfuDeviceNotPresent", resourceCulture); }
        }

        internal static string VerifyingDownload
        {
            get { return ResourceManager.GetString("VerifyingDownload", resourceCulture); }
        }

        internal static string WizardStep
        {
            get { return ResourceManager.GetString("WizardStep", resourceCulture); }
        }

        internal static string ZipFiles
        {
            get { return ResourceManager.GetString("ZipFiles", resourceCulture); }
        }

        internal static string device_not_found_retrying
        {
            get { return ResourceManager.GetString("device_not_found_retrying", resourceCulture); }
        }

        internal static string done___please_proceed
        {
            get { return ResourceManager.GetString("done___please_proceed", resourceCulture); }
        }

        internal static string not_pressed_yet
        {
            get { return ResourceManager.GetString("not_pressed_yet", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap Check
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Check", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap Header
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Header", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap HeaderDirect
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("HeaderDirect", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap search
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("search", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap Warning
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Warning", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap Warning_mini
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Warning_mini", resourceCulture))); }
        }
    }
}
