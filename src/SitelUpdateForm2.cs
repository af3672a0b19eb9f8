/*
 * Drives a multi-target Sitel HID firmware update as a chain of steps on a background worker.
 * StartUpdate queues the receiver, right and left images on a stack, so they run left, right, then
 * receiver, and starts the first one. OnProgress runs on the UI thread, tracks the phase in state
 * and posts COMPLETED when checking or verifying reaches 100. ChangeState then starts the next
 * step, or calls BootNormal after the last one. REBOOTED ends the run and clears the recovery
 * settings, and ERROR is final and closes the API. OnDeviceAbsent turns a removal during active
 * work into ERROR.
 */
#define TRACE
using System;
using System.ComponentModel;
using System.Windows.Forms;
using SitelHidFwuWrapper;

public sealed partial class SitelUpdateForm2 : System.Windows.Forms.Form, IDeviceView
{
    public void StartUpdate()
    {
        // Back and Next stay disabled for the run. REBOOTED and ERROR re-enable Next, and an empty
        // step list re-enables both at once.
        host.SetBackEnabled(false);
        host.SetNextEnabled(false);
        overallProgress.Value = 0;
        stepProgress.Value = 0;
        // Setting STARTED directly lets StartUpdate run again after an earlier ERROR, since
        // ChangeState ignores every change while state is ERROR.
        pendingSteps.Clear();
        state = SitelUpdateForm2.UpdateState.STARTED;
        api = host.GetSitelApi();
        api.SetProgressHandler(new SitelHidFwuWrapper.SitelHidFwUpdateApi.ProgressHandler(OnProgress));
        api.SetDeviceAbsentHandler(new SitelHidFwuWrapper.SitelHidFwUpdateApi.DeviceAbsentHandler(OnDeviceAbsent));
        DeviceFirmwareInfo info = host.GetFirmwareInfo();
        // Steps are pushed as receiver, right, left, and the stack pops them in reverse, so the
        // left step runs first and the receiver last. The left description is formatted with a
        // name chosen by whether the product id is 4122.
        if (info.HasReceiverFirmware())
        {
            pendingSteps.Push(new SitelUpdateForm2.FirmwareStep(SitelHidFwuWrapper.Target.TARGET_RX, info.GetReceiverFirmware(), StringTable.Get(1390831316)));
        }
        if (info.HasRightFirmware())
        {
            pendingSteps.Push(new SitelUpdateForm2.FirmwareStep(SitelHidFwuWrapper.Target.TARGET_RIGHT, info.GetRightFirmware(), StringTable.Get(1390834071)));
        }
        if (info.HasLeftFirmware())
        {
            pendingSteps.Push(new SitelUpdateForm2.FirmwareStep(SitelHidFwuWrapper.Target.TARGET_LEFT, info.GetLeftFirmware(), string.Format(StringTable.Get(1390814516), host.GetProductId() == 4122 ? StringTable.Get(1390823191) : StringTable.Get(1390836609))));
        }
        // totalSteps is fixed here and later drives the per-step percentage in ChangeState. With
        // no steps, nothing starts and state stays STARTED.
        totalSteps = pendingSteps.Count;
        if (totalSteps == 0)
        {
            host.SetBackEnabled(true);
            host.SetNextEnabled(true);
            return;
        }
        // The first step is popped here, so pendingSteps holds only the steps still waiting. For
        // example, three steps leave a count of 2 while the first runs.
        SitelUpdateForm2.FirmwareStep step = pendingSteps.Pop();
        stepLabel.Text = step.Description;
        stepProgress.Value = 5;
        done = false;
        // The package path and product id are saved so RecoveryPromptForm can preload the package.
        // REBOOTED clears them, while ERROR leaves them in place.
        if (host.GetFirmwarePackagePath() != null)
        {
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = host.GetFirmwarePackagePath();
            FenteVel.Properties.Settings.Default.RecoveryProductId = host.GetProductId();
            FenteVel.Properties.Settings.Default.Save();
        }
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390833203) + step.Target.ToString());
        // RunWorkerAsync throws if the worker is still busy, which is why ChangeState waits for it
        // before starting the next step.
        worker.RunWorkerAsync(step);
    }
    private void ChangeState(SitelUpdateForm2.UpdateState newState)
    {
        // Once state is ERROR nothing else changes it, so late COMPLETED or REBOOTED requests are
        // dropped.
        if (state == SitelUpdateForm2.UpdateState.ERROR)
        {
            return;
        }
        state = newState;
        SitelUpdateForm2.FirmwareStep step;
        string message;
        switch (newState)
        {
            // States other than COMPLETED, REBOOTED and ERROR are only recorded.
            default:
                return;
            case SitelUpdateForm2.UpdateState.COMPLETED:
                overallProgress.Value = 100;
                // stepProgress shows finished steps as a share of totalSteps. With 3 steps and 2
                // still pending it is 100*1/3 = 33.
                stepProgress.Value = 100 * (totalSteps - pendingSteps.Count) / totalSteps;
                // After the last step the UI thread waits 2 s and calls BootNormal. A later
                // STATUS_REBOOTING report in OnProgress is what moves state to REBOOTED.
                if (pendingSteps.Count == 0)
                {
                    statusLabel.Text = StringTable.Get(1390833176);
                    overallProgress.Value = 100;
                    stepProgress.Value = 100;
                    done = true;
                    System.Threading.Thread.Sleep(2000);
                    System.Diagnostics.Trace.WriteLine(StringTable.Get(1390830749));
                    api.BootNormal();
                    return;
                }
                // ES_SYSTEM_REQUIRED resets the system idle timer, so the machine is not put to
                // sleep between steps.
                NativeMethods.SetThreadExecutionState(NativeMethods.ES_SYSTEM_REQUIRED);
                overallProgress.Value = 0;
                step = pendingSteps.Pop();
                stepLabel.Text = step.Description;
                System.Threading.Thread.Sleep(1000);
                // The previous worker must finish before RunWorkerAsync can be called again.
                // DoEvents keeps the message loop, and with it progress and absence reports,
                // running meanwhile.
                while (worker.IsBusy)
                {
                    System.Windows.Forms.Application.DoEvents();
                }
                // An ERROR handled while pumping has already cleaned up the API.
                if (state == SitelUpdateForm2.UpdateState.ERROR)
                {
                    return;
                }
                System.Diagnostics.Trace.WriteLine(StringTable.Get(1390833203) + step.Target.ToString());
                worker.RunWorkerAsync(step);
                return;
            case SitelUpdateForm2.UpdateState.REBOOTED:
                // REBOOTED closes and cleans up the API and marks the run done. It also clears the
                // saved recovery filename and product id, so the recovery prompt no longer
                // preloads them.
                api.CloseDevice();
                api.Cleanup();
                stepLabel.Text = string.Empty;
                statusLabel.Text = StringTable.Get(1390833273);
                recoveryPanel.Visible = false;
                overallProgress.Value = 100;
                stepProgress.Value = 100;
                host.SetNextEnabled(true);
                done = true;
                FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = string.Empty;
                FenteVel.Properties.Settings.Default.RecoveryProductId = 0;
                FenteVel.Properties.Settings.Default.Save();
                return;
            case SitelUpdateForm2.UpdateState.ERROR:
                // ERROR closes the API and shows an error box, with a separate message for product
                // id 4122. Next is enabled, and the recovery settings saved by StartUpdate are
                // kept.
                api.CloseDevice();
                api.Cleanup();
                stepLabel.Text = StringTable.Get(1390833241);
                recoveryPanel.Visible = false;
                if (host.GetProductId() == 4122)
                {
                    message = StringTable.Get(1390833330);
                }
                else
                {
                    message = StringTable.Get(1390814480);
                }
                System.Windows.Forms.MessageBox.Show(message, Resources.ApplicationTitle(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                host.SetNextEnabled(true);
                done = true;
                return;
        }
    }
    private void OnProgress(SitelHidFwuWrapper.Status status, int percent)
    {
        string message;
        object[] args;
        // Reports from another thread are replayed on the host's UI thread through a synchronous
        // Invoke, so all state and control updates happen there.
        if (host.InvokeRequired)
        {
            MainForm mainForm = host;
            SitelHidFwuWrapper.SitelHidFwUpdateApi.ProgressHandler handler = new SitelHidFwuWrapper.SitelHidFwUpdateApi.ProgressHandler(OnProgress);
            args = new object[2];
            args[0] = status;
            args[1] = percent;
            mainForm.Invoke(handler, args);
            return;
        }
        // ERROR is final, so a late report changes nothing.
        if (state == SitelUpdateForm2.UpdateState.ERROR)
        {
            return;
        }
        System.Diagnostics.Trace.WriteLine(string.Format(StringTable.Get(1390833518), status.ToString(), percent));
        message = null;
        // Phase statuses set state directly and change the label only when the phase changes, so
        // repeated reports only move the bar.
        switch (status)
        {
            case SitelHidFwuWrapper.Status.STATUS_CHECKING:
                if (state != SitelUpdateForm2.UpdateState.CHECKING)
                {
                    message = StringTable.Get(1390833594);
                    state = SitelUpdateForm2.UpdateState.CHECKING;
                }
                if (percent != 100)
                {
                    break;
                }
                // At 100, COMPLETED is posted with BeginInvoke rather than applied inline, so the
                // step change runs after this handler has returned.
                host.BeginInvoke(new Action<SitelUpdateForm2.UpdateState>(ChangeState), SitelUpdateForm2.UpdateState.COMPLETED);
                break;
            case SitelHidFwuWrapper.Status.STATUS_ERASING:
                if (state == SitelUpdateForm2.UpdateState.ERASING)
                {
                    break;
                }
                message = StringTable.Get(1390833559);
                state = SitelUpdateForm2.UpdateState.ERASING;
                break;
            case SitelHidFwuWrapper.Status.STATUS_WRITING:
                if (state == SitelUpdateForm2.UpdateState.WRITING)
                {
                    break;
                }
                message = StringTable.Get(1390833544);
                state = SitelUpdateForm2.UpdateState.WRITING;
                break;
            case SitelHidFwuWrapper.Status.STATUS_VERIFING:
                if (state != SitelUpdateForm2.UpdateState.VERIFYING)
                {
                    message = StringTable.Get(1390833638);
                    state = SitelUpdateForm2.UpdateState.VERIFYING;
                }
                if (percent != 100)
                {
                    break;
                }
                host.BeginInvoke(new Action<SitelUpdateForm2.UpdateState>(ChangeState), SitelUpdateForm2.UpdateState.COMPLETED);
                break;
            // STATUS_REBOOTING applies REBOOTED at once, inside this handler.
            case SitelHidFwuWrapper.Status.STATUS_REBOOTING:
                message = StringTable.Get(1390833602);
                ChangeState(SitelUpdateForm2.UpdateState.REBOOTED);
                break;
            // These failure statuses, like any unlisted one, show the status name and move state
            // to ERROR.
            case SitelHidFwuWrapper.Status.STATUS_INVALID_PARAMETERS:
            case SitelHidFwuWrapper.Status.STATUS_PARSING_FILE_FAILED:
            case SitelHidFwuWrapper.Status.STATUS_INVALID_FRIMWARE_PACKAGE:
            case SitelHidFwuWrapper.Status.STATUS_CHECKING_FAILED:
            case SitelHidFwuWrapper.Status.STATUS_WRONG_DATA_CHECKSUM:
            case SitelHidFwuWrapper.Status.STATUS_OVERFLOW_LIMIT:
                message = status.ToString();
                ChangeState(SitelUpdateForm2.UpdateState.ERROR);
                break;
            // Idle, aborted and device-absent reports leave state and the label unchanged; only
            // the bar is updated.
            case SitelHidFwuWrapper.Status.STATUS_IDLE:
                break;
            case SitelHidFwuWrapper.Status.STATUS_ABORTED:
                break;
            case SitelHidFwuWrapper.Status.STATUS_DEVICE_ABSENT:
                break;
            default:
                message = status.ToString();
                ChangeState(SitelUpdateForm2.UpdateState.ERROR);
                break;
        }
        if (message != null)
        {
            statusLabel.Text = message;
        }
        // The bar is set from every report that gets this far, including ones that just moved
        // state to ERROR.
        overallProgress.Value = percent;
    }
    private void OnDeviceAbsent()
    {
        System.Diagnostics.Trace.WriteLine(string.Format(StringTable.Get(1390832700), state));
        // A removal counts as a failure only while a step is running, or after COMPLETED while
        // steps are still pending. After the last COMPLETED, or in REBOOTED or ERROR, it is
        // ignored.
        if (state == default(SitelUpdateForm2.UpdateState) || state == SitelUpdateForm2.UpdateState.CHECKING || state == SitelUpdateForm2.UpdateState.ERASING || state == SitelUpdateForm2.UpdateState.WRITING || state == SitelUpdateForm2.UpdateState.VERIFYING || (state == SitelUpdateForm2.UpdateState.COMPLETED && pendingSteps.Count > 0))
        {
            MainForm mainForm = host;
            // Both calls use a synchronous Invoke on the host, so the loss is reported before
            // ERROR closes the API.
            mainForm.Invoke(new System.Windows.Forms.MethodInvoker(ReportDeviceLost));
            mainForm.Invoke(new System.Windows.Forms.MethodInvoker(delegate { ChangeState(SitelUpdateForm2.UpdateState.ERROR); }));
        }
    }
}
