/*
 * Runs an StDfu firmware flash and reflects its progress in the form. StartFlash resets the UI,
 * locks Back and Next, records the DFU file in settings and calls FirmwareUpdate. OnProgress then
 * updates the labels and the progress bar for each status. On the app-idle status it boots the
 * device normally and sets flashed. Failures at every stage go through ShowError.
 */
#define TRACE
using System.Windows.Forms;

public sealed partial class DfuUpdateForm2 : System.Windows.Forms.Form, IDeviceView
{
    public void StartFlash()
    {
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390812918));
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390812866) + host.GetDevicePath());
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390834953) + host.GetDfuFilePath());
        messageLabel.Text = string.Empty;
        progressBar.Value = 0;
        host.SetNextEnabled(false);
        host.SetBackEnabled(false);
        flashed = false;
        statusLabel.Text = Resources.UpdatingText();
        // RecoveryPromptForm.RefreshView reads this filename and product id back to preload the
        // file. A null path leaves the earlier settings untouched.
        if (host.GetDfuFilePath() != null)
        {
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = host.GetDfuFilePath();
            FenteVel.Properties.Settings.Default.RecoveryProductId = host.GetProductId();
            FenteVel.Properties.Settings.Default.Save();
        }
        StDfuWrapper.ReturnCode result = host.GetStDfuApi().FirmwareUpdate(2830, host.GetProductId(), host.GetDevicePath(), host.GetDfuFilePath());
        // Only a failed start is handled here: ST_DFU_ERROR gets its own message and any other
        // non-OK code gets a generic one. On OK nothing more happens here, and flashed is set true
        // only in OnProgress after a successful normal boot.
        if (result != StDfuWrapper.ReturnCode.ST_DFU_OK)
        {
            System.Diagnostics.Trace.WriteLine(string.Format(StringTable.Get(1390812986), result));
            string message = result == StDfuWrapper.ReturnCode.ST_DFU_ERROR ? StringTable.Get(1390813050) : StringTable.Get(1390812929);
            ShowError(message);
        }
    }
    private void OnProgress(StDfuWrapper.Status status, int percent, uint errorCode)
    {
        StDfuWrapper.ReturnCode bootResult;
        object[] args;
        // A report from another thread is replayed on the host's UI thread with the same three
        // arguments through a synchronous Invoke. Controls are therefore touched only on the UI
        // thread, and the caller waits until handling ends.
        if (host.InvokeRequired)
        {
            MainForm mainForm = host;
            StDfuWrapper.StDfuApi.ProgressHandler handler = new StDfuWrapper.StDfuApi.ProgressHandler(OnProgress);
            args = new object[3];
            args[0] = status;
            args[1] = percent;
            args[2] = errorCode;
            mainForm.Invoke(handler, args);
            return;
        }
        System.Diagnostics.Trace.WriteLine(string.Format(StringTable.Get(1390824552), status, percent));
        switch (status)
        {
            // The download and erase busy states show their own text and copy percent into the
            // bar. percent must lie within the bar's Minimum to Maximum, or setting Value throws.
            case StDfuWrapper.Status.STATE_ST_DFU_DOWNLOAD_BUSY:
                statusLabel.Text = StringTable.Get(1390833559);
                progressBar.Value = percent;
                return;
            case StDfuWrapper.Status.STATE_ST_DFU_ERASE_BUSY:
                statusLabel.Text = StringTable.Get(1390824520);
                progressBar.Value = percent;
                return;
            case StDfuWrapper.Status.STATE_ST_DFU_APP_IDLE:
                statusLabel.Text = Resources.UpdateCompletedText();
                progressBar.Value = 100;
                // The bar is forced to 100 and the UI thread pauses 500 ms before BootNormal. Next
                // is enabled and flashed is set only if that boot returns ST_DFU_OK.
                System.Threading.Thread.Sleep(500);
                bootResult = host.GetStDfuApi().BootNormal();
                if (bootResult != StDfuWrapper.ReturnCode.ST_DFU_OK)
                {
                    ShowError(StringTable.Get(1390813012));
                    return;
                }
                else
                {
                    host.SetNextEnabled(true);
                    flashed = true;
                }
                return;
            // Both of these statuses end in ShowError, each with its own message.
            case StDfuWrapper.Status.STATE_ST_DFU_DOWNLOAD_IDLE:
                ShowError(StringTable.Get(1390824593));
                return;
            case StDfuWrapper.Status.STATUS_ST_DFU_DOWNLOAD_COMPLETE:
                ShowError(StringTable.Get(1390824584));
                return;
            // ERROR and any unlisted status behave the same way: the error code goes to the trace
            // log and a generic message is shown.
            case StDfuWrapper.Status.ERROR:
                System.Diagnostics.Trace.WriteLine(StringTable.Get(1390824679) + errorCode);
                ShowError(StringTable.Get(1390830836));
                return;
            default:
                System.Diagnostics.Trace.WriteLine(StringTable.Get(1390824679) + errorCode);
                ShowError(StringTable.Get(1390830836));
                return;
        }
    }
}
