/*
 * Holds one firmware build vector: for each firmware component it keeps a display name, the
 * version on the device, the new version and file from the archive, and an update flag.
 * BuildVectorUtil.ExtractBuildVectorInfo fills the version header, the new versions and filenames,
 * the regions and the language-specific headset files from info.xml. It does not set the current
 * device versions, the update flags or the DFU fields.
 */
using System;
using System.Collections.Generic;

namespace FenteVel
{
    
    /// <summary>
    /// Contains information extracted from the firmware file build vector (info.xml)
    /// and from the currently connected device.
    /// </summary>
    public class BuildVectorInfo
    {
        /// <summary>
        /// Both collections are created here because ExtractBuildVectorInfo calls Clear on them and
        /// adds to them without checking for null.
        /// </summary>
        public BuildVectorInfo()
        {
            // Only the headset and base names are settable; the other component names are fixed
            // getters.
            HeadsetFirmwareName = "Headset firmware";
            BaseProcessorFirmwareName = "Base firmware";

            Regions = new List<Region>();
            LanguageSpecificFirmwareFiles = new Dictionary<int, LanguageSpecificFirmwareInfo>();
        }

        /// <summary>
        /// Parsed from the root "version" attribute of info.xml; a malformed value makes extraction
        /// fail.
        /// </summary>
        public Version MainVersion { get; set; }
        /// <summary>
        /// Built from the non-zero valuePack, servicePack and quickFix root attributes; for example
        /// valuePack 2 and quickFix 1 give "Value Pack 2, Quick Fix 1", and all zero gives "".
        /// </summary>
        public string ExtendedVersionInfo { get; set; }
        /// <summary>
        /// Null unless info.xml has exactly one minFirmwareUpdaterAppVersion element.
        /// </summary>
        public Version MinFirmwareUpdaterVersion { get; set; }

        public string BaseProcessorFirmwareName { get; set; }
        public Version CurrentBaseProcessorFirmwareVersion { get; set; }
        /// <summary>
        /// Set from base firmware entries with subtarget dect, arm or headset; a later entry
        /// overwrites an earlier one.
        /// </summary>
        public Version NewBaseProcessorFirmwareVersion { get; set; }
        public bool UpdateBaseProcessorFirmware { get; set; }
        public string BaseProcessorFirmwareFilename { get; set; }
        /// <summary>
        /// Base subtarget "arm-ext" sets only this filename and no version.
        /// </summary>
        public string BaseProcessorExtFlashFirmwareFilename { get; set; }
        public string BaseProcessorDfuDeviceName { get; set; }
        public bool BaseProcessorInDfuMode { get; set; }

        /// <summary>
        /// Fixed name, unlike the settable headset and base names.
        /// </summary>
        public string BluetoothFirmwareName
        {
            get { 
                return "Base Bluetooth firmware"; 
            }
        }
        public Version CurrentBluetoothProcessorFirmwareVersion { get; set; }
        public Version NewBluetoothProcessorFirmwareVersion { get; set; }
        public bool UpdateBluetoothFirmware { get; set; }
        public string BluetoothFirmwareFilename { get; set; }
        public string BluetoothProcessorDfuDeviceName { get; set; }
        public bool BluetoothProcessorInDfuMode { get; set; }

        public string UsbControllerFirmwareName
        {
            get { return "USB controller firmware"; }
        }
        public Version CurrentUsbControllerFirmwareVersion { get; set; }
        public Version NewUsbControllerFirmwareVersion { get; set; }
        public bool UpdateUsbControllerFirmware { get; set; }
        public string UsbControllerFirmwareFilename { get; set; }

        public string MmiProcessorFirmwareName
        {
            get { return "MMI processor firmware"; }
        }
        public Version CurrentMmiProcessorFirmwareVersion { get; set; }
        public Version NewMmiProcessorFirmwareVersion { get; set; }
        public bool UpdateMmiProcessorFirmware { get; set; }
        public string MmiProcessorFirmwareFilename { get; set; }

        public string HeadsetFirmwareName { get; set; }
        /// <summary>
        /// The extractor does not set this; it sets only the New version and the filename of this
        /// component.
        /// </summary>
        public Version CurrentHeadsetFirmwareVersion { get; set; }
        /// <summary>
        /// Set for every headset firmware entry, so the last such entry in info.xml decides the
        /// value.
        /// </summary>
        public Version NewHeadsetFirmwareVersion { get; set; }
        public bool UpdateHeadsetFirmware { get; set; }
        /// <summary>
        /// Set for headset subtarget bluecore or dect, or when there is no subtarget.
        /// </summary>
        public string HeadsetFirmwareFilename { get; set; }
        public string HeadsetDfuDeviceName { get; set; }
        public bool HeadsetInDfuMode { get; set; }

        public string DongleFirmwareName
        {
            get { 
                return "Dongle firmware"; 
            }
        }
        public Version CurrentDongleFirmwareVersion { get; set; }
        public Version NewDongleFirmwareVersion { get; set; }
        public bool UpdateDongleFirmware { get; set; }
        public string DongleFirmwareFilename { get; set; }
        public string DongleDfuDeviceName { get; set; }
        public bool DongleInDfuMode { get; set; }

        public string GraphicsName
        {
            get { return "Graphics"; }
        }
        public Version CurrentGraphicsVersion { get; set; }
        public Version NewGraphicsVersion { get; set; }
        public bool UpdateGraphics { get; set; }
        /// <summary>
        /// Filled from both "graphics" and "monographics" content entries.
        /// </summary>
        public string GraphicsFilename { get; set; }

        public string LanguagePackName
        {
            get { return "Language pack"; }
        }
        public Version CurrentLanguagePackVersion { get; set; }
        public Version NewLanguagePackVersion { get; set; }
        public bool UpdateLanguagePack { get; set; }
        /// <summary>
        /// Language pack files from the archive are recorded per Region rather than here.
        /// </summary>
        public string LanguagePackFilename { get; set; }
        
        /// <summary>
        /// Set from a headset firmware entry with subtarget "arm".
        /// </summary>
        public string Headset2ndProcessorFilename { get; set; }
        public string HeadsetPsKeysFilename { get; set; }
        public string BasePsKeysFilename { get; set; }

        /// <summary>
        /// Reset to 0 by the extractor.
        /// </summary>
        public int NewRegionCode { get; set; }
        public int NewHeadsetLanguageCode { get; set; }
        /// <summary>
        /// Regions appear in the order of the region elements in info.xml.
        /// </summary>
        public List<Region> Regions { get; set; }
        /// <summary>
        /// Keyed by language id; a second headset file with the same id makes Dictionary.Add throw,
        /// and the extractor then fails.
        /// </summary>
        public Dictionary<int,LanguageSpecificFirmwareInfo> LanguageSpecificFirmwareFiles { get; set; }

        /// <summary>
        /// Class to hold informations about the file(s) that hold firmware for a headset product region.
        /// </summary>
        public class Region
        {
            /// <summary>
            /// Parsed as a decimal number from the region's "id" attribute.
            /// </summary>
            public int regionCode;
            public string regionName;
            /// <summary>
            /// Language ids are parsed as hex after a two-character prefix; when that gives 0, the
            /// entry keeps 0 with the element text as its name.
            /// </summary>
            public List<NameIdPair> languages;
            public Version languagePackVersion;
            /// <summary>
            /// Remains null when no langpack entry names this region's code.
            /// </summary>
            public string languagePackFilename;

            public Region()
            {
            }
        }

        /// <summary>
        /// Class to hold informations about a firmware file
        /// </summary>
        public class LanguageSpecificFirmwareInfo
        {
            public Version Version { get; set; }
            public string Filename { get; set; }
            /// <summary>
            /// Nonzero for every entry the extractor adds, because language id 0 marks a file as
            /// not language specific.
            /// </summary>
            public int LanguageId { get; set; }
            public string LanguageName { get; set; }
        }
    }
}
