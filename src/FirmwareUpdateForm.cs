/*
 * Tracks a single Sitel HID firmware update through progress callbacks. UpdateResult maps each
 * reported Status to a phase in _state and a status text. It hands completion, reboot and error to
 * UpdateState_recover, which closes the API on reboot or error, re-enables the buttons, and clears
 * the saved recovery settings after reboot. FwTimerTick reports a lost connection only while an
 * update is still running.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

using FenteVel.Properties;
using SitelHidFwuWrapper;

public sealed partial class FirmwareUpdateForm : Form, IDeviceView
{
    private void UpdateState_recover(UpdateState state)
    {
      // Once ERROR is set no other state can replace it, so repeated failures produce only one
      // message box.
      if (_state == UpdateState.ERROR)
      {
        return;
      }
      _state = state;
      switch (_state)
      {
        case UpdateState.REBOOTED:
          _whap.CloseDevice();
          _whap.Cleanup();
          lblOverall.Text = "You may now close this window";
          progressBar.Value = 100;
          _mainForm.SetButtonsEnabled(true);
          _reset = true;
          Settings.Default.RecoveryFirmwareFilename = string.Empty;
          Settings.Default.RecoveryProductId = 0;
          Settings.Default.Save();
          break;

        // COMPLETED asks the device to boot normally. The device's reboot report then arrives as
        // Status.COMPLETED, which moves the state to REBOOTED.
        case UpdateState.COMPLETED:
          lblOverall.Text = "Completed";
          progressBar.Value = 100;
          _reset = true;
          Thread.Sleep(1000);
          Trace.WriteLine(StringTable.Get(1390830749));
          // Reset device to normal mode
          _whap.BootNormal();
          break;
        case UpdateState.ERROR:
          _whap.CloseDevice();
          _whap.Cleanup();
          lblOverall.Text = "Firmware update failed.";
          MessageBox.Show(StringTable.Get(1390833330), Resources.MsgTitleError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
          _mainForm.SetButtonsEnabled(true);
          _reset = true;
          break;
      }
    }
    private void UpdateResult(Status status, int percent)
    {
      // Calls from other threads are re-run synchronously on the UI thread with the same
      // arguments.
      if (_mainForm.InvokeRequired)
      {
        SitelHidFwUpdateApi.ProgressHandler handler = UpdateResult;
        _mainForm.Invoke(handler, new object[] { status, percent });
        return;
      }
      // ERROR is final, so a late report changes nothing.
      if (_state == UpdateState.ERROR)
      {
        return;
      }

      Trace.WriteLine(string.Format("Firmware Update Status: {0} - {1}%", status.ToString(), percent));
      string txt = null;

      switch (status)
      {
        case Status.CHECKING:
          if (_state != UpdateState.CHECKING)
          {
            txt = "Checking firmware";
            _state = UpdateState.CHECKING;
          }
          // Reaching 100% in either the checking or the verifying phase counts as completion and
          // triggers the normal boot.
          if (percent == 100)
          {
            UpdateState_recover(UpdateState.COMPLETED);
          }
          break;
        case Status.ERASING:
          if (_state != UpdateState.ERASING)
          {
            txt = "Erasing memory";
            _state = UpdateState.ERASING;
          }
          break;
        case Status.WRITING:
          if (_state != UpdateState.WRITING)
          {
            txt = "Writing firmware";
            _state = UpdateState.WRITING;
          }
          break;
        case Status.VERIFYING:
          if (_state != UpdateState.VERIFYING)
          {
            txt = "Verifying installation";
            _state = UpdateState.VERIFYING;
          }
          if (percent == 100)
          {
            UpdateState_recover(UpdateState.COMPLETED);
          }
          break;
        case Status.COMPLETED:
          txt = "Rebooting";
          UpdateState_recover(UpdateState.REBOOTED);
          break;
        // These statuses, and any not listed, end the update as an error. STARTING, READY and
        // PAGE_WRITTEN only move the bar.
        case Status.NEED_CONFIRM:
        case Status.MARKED_IN_SECTION:
        case Status.NO_SPACE:
        case Status.CORRUPT:
        case Status.INVALID:
          txt = status.ToString();
          UpdateState_recover(UpdateState.ERROR);
          break;
        case Status.STARTING:
        case Status.READY:
        case Status.PAGE_WRITTEN:
          break;
        default:
          txt = status.ToString();
          UpdateState_recover(UpdateState.ERROR);
          break;
      }
      if (txt != null)
      {
        lblOverall.Text = txt;
      }
      progressBar.Value = percent;
    }
    private void FwTimerTick()
    {
      Trace.WriteLine(string.Format(
      "FwTimerTick: State = {0}",
      _state));
      // Losing the device counts as a failure only in these in-progress states. After COMPLETED,
      // REBOOTED or ERROR, the absence is ignored.
      if (_state == UpdateState.START ||
          _state == UpdateState.CHECKING ||
          _state == UpdateState.ERASING ||
          _state == UpdateState.WRITING ||
          _state == UpdateState.VERIFYING)
      {
        _mainForm.Invoke(new MethodInvoker(ShowConnectionLost));
        _mainForm.Invoke(new MethodInvoker(delegate { UpdateState_recover(UpdateState.ERROR); }));
      }
    }
}
