 /*
  * Lists the firmware update protocols as enum values, with missing XML-doc warnings suppressed
  * around them.
  */
 #pragma warning disable 1591

namespace FenteVel
{
    public enum FirmwareUpdateProtocol
    {
        CSR_DFU,
        ST_DFU,
        CSR_ST_DFU,
        CSR_DFU_STM_HID,
        SITEL_HID,
        TRIDENT_UAC,
        GN_TRIDENT,
        CONEXANT
    }
}
#pragma warning restore 1591
