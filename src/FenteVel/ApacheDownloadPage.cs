/*
 * Runs a queue of firmware downloads to a device one target at a time, driven by the Update* flags
 * in the build vector, and shows progress and errors on a wizard page. UpdateNextTarget picks the
 * next flagged target in a fixed order (headset, graphics, language pack, base processor,
 * Bluetooth) and starts it. CsrDfuApi targets then move through a reconfigure, download and
 * manifest chain that OnCsrDfuCompleted drives. StDfuApi targets start with a single
 * FirmwareUpdate call, and OnSTM32Progress moves to the next target on Done. Callbacks from the
 * APIs are marshalled onto the owner's UI thread, and any failure ends in ShowErrorAndAbort and
 * the ERROR state. After the last target, the page waits for the owner's one-shot trigger and then
 * sends a completion command to the device.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using DfuEngineWrapper;
using GNDeviceManager;
using FenteVel.Properties;
using StDfuWrapper;

namespace FenteVel
{
	/// <summary>
	/// The Form holds the designer-built controls, and the wizard reaches them through MainPanel,
	/// which returns panel1; the On* methods answer the wizard's navigation requests.
	/// </summary>
	public class ApacheDownloadPage : Form, IWizardPage
	{
		/// <summary>
		/// Supplies both DFU APIs, the build vector, the navigation buttons and the thread that
		/// Invoke and BeginInvoke run on.
		/// </summary>
		private MainForm owner;

		/// <summary>
		/// EnterState records the value but acts only on COMPLETED and ERROR. UpdateNextTarget and
		/// OnCsrDfuCompleted read it to choose their next step.
		/// </summary>
		enum MainState
		{
			IDLE,

			UPDATING_BASE_BLUECORE,

			UPDATING_BASE_ARM_INTERNAL_FLASH,

			UPDATING_BASE_ARM_EXTERNAL_FLASH,

			UPDATING_BASE_LANGPACK,

			UPDATING_BASE_GRAPHICS,

			UPDATING_HEADSET,

			COMPLETED,

			ERROR
		};

		/// <summary>
		/// The CsrDfuApi step whose completion callback is awaited next; it returns to Idle once a
		/// manifest completes.
		/// </summary>
		enum CsrDfuState
		{
			Idle,

			StartReconfigure,

			StartDownload,

			StartManifest
		};

		private MainState mainState;
		private CsrDfuState currentCsrDfuState;
		/// <summary>
		/// OnCancel returns this value. OnVisible clears it once the first target starts, and ERROR
		/// or a successful finalize sets it again.
		/// </summary>
		bool allowCancel = false;
		/// <summary>
		/// Set when a headset manifest completes and never cleared in this class, so every later
		/// error message adds the step to remove the headset.
		/// </summary>
		bool headsetMustBeRemovedBeforeRecovery = false;

		/// <summary>
		/// The flag count taken in OnVisible, used as the denominator for progressBarTotal.
		/// </summary>
		private int totalDownloads;
		/// <summary>
		/// Taken from owner.BuildVector. UpdateNextTarget clears its flags as targets start, so the
		/// flags still set are the work that remains.
		/// </summary>
		private BuildVectorInfo buildVectorInfo;

		// Handler for transitioning to a new state
		private delegate void StateTransitionDelegate(MainState newState);
		/// <summary>
		/// Wraps EnterState so that EnterStateAsync can queue it with BeginInvoke.
		/// </summary>
		private StateTransitionDelegate stateTransitionHandler;
		/// <summary>
		/// Handed to the owner's one-shot trigger when the page enters COMPLETED.
		/// </summary>
		private MainForm.FirmwareUpdateCompletedDelegate firmwareUpdateCompletedEventHandler;

		private IContainer components;
		private Panel panel1;
		private Label labelTitle;
		private Label label1;
		private ProgressBar progressBarTotal;
		private ProgressBar progressBarCurrentOperation;
		private Label labelStatus;
		private Label labelBottomStatus;
		/// <summary>
		/// Gives a single 6000 ms delay after a headset manifest before the next target starts; the
		/// Tick handler stops it.
		/// </summary>
		private Timer timerNextTarget;

		/// <summary>
		/// The callbacks are registered here on the owner's shared API objects, so the start,
		/// progress and completion of every download reach this page.
		/// </summary>
		public ApacheDownloadPage(MainForm parent)
		{
			this.owner = parent;
			this.stateTransitionHandler = new StateTransitionDelegate(EnterState);
			this.firmwareUpdateCompletedEventHandler = new MainForm.FirmwareUpdateCompletedDelegate(OnFirmwareUpdateCompleted);

			InitializeComponent();

			owner.CsrDfuApi.SetStartedDelegate(OnCsrDfuStarted);
			owner.CsrDfuApi.SetProgressDelegate(OnCsrDfuProgress);
			owner.CsrDfuApi.SetCompletedDelegate(OnCsrDfuCompleted);

			owner.StDfuApi.SetProgressHandler(OnSTM32Progress);
		}

		public Panel MainPanel
		{
			get
			{
				return panel1;
			}
		}

		public bool OnNext()
		{
			return true;
		}

		public bool OnBack()
		{
			return true;
		}

		/// <summary>
		/// Cancel is refused while downloads run and allowed again after an error or a completed
		/// finalize.
		/// </summary>
		public bool OnCancel()
		{
			return allowCancel;
		}

		public string OnHelp()
		{
			return null;
		}

		/// <summary>
		/// Resets both bars, counts the pending targets and starts the first one. If that start
		/// fails, ERROR has already been entered and the recovery settings are not saved.
		/// </summary>
		public void OnVisible()
		{
			this.progressBarCurrentOperation.Value = 0;
			this.progressBarTotal.Value = 0;

			this.buildVectorInfo = this.owner.BuildVector;
			this.totalDownloads = this.GetRemainingDownloads();

			// Resets mainState so the base processor branch in UpdateNextTarget begins at part 1
			// and not at part 2.
			EnterState(MainState.IDLE);

			if (UpdateNextTarget())
			{
				// The recovery filename and product ID are saved only after a target has started.
				// OnFirmwareUpdateCompleted clears them.
				if (owner.BuildVectorFilename != null)
				{
					Settings.Default.RecoveryFirmwareFilename = owner.BuildVectorFilename;
					Settings.Default.RecoveryProductId = owner.FirmwareUpdateModeUsbProductId;
					Settings.Default.Save();
				}

				progressBarTotal.Value = 5; // Display some progress to indicate something is going on
				allowCancel = false;
				owner.ShowBackButton(false);
				owner.EnableNextButton(false);
			}
		}

		/// <summary>
		/// BeginInvoke queues the transition, so it runs after the current call returns. With no
		/// targets, OnVisible's later progressBarTotal = 5 therefore cannot overwrite the full bar
		/// that COMPLETED sets.
		/// </summary>
		private void EnterStateAsync(MainState newState)
		{
			owner.BeginInvoke(stateTransitionHandler, new object[] { newState });
		}

		private void EnterState(MainState newState)
		{
			this.mainState = newState;

			switch (newState)
			{
				case MainState.COMPLETED:
					// The owner calls OnFirmwareUpdateCompleted once, with the device, when its
					// trigger fires.
					owner.SetFirmwareUpdateCompletedOneShotTrigger(firmwareUpdateCompletedEventHandler);

					labelTitle.Text = "";
					labelStatus.Text = "Waiting for device restart";

					progressBarCurrentOperation.Value = progressBarCurrentOperation.Maximum;
					progressBarTotal.Value = progressBarTotal.Maximum;
					break;

				// ShowErrorAndAbort has already put the short error text in labelStatus before
				// this state is entered.
				case MainState.ERROR:
					owner.EnableNextButton(true);
					allowCancel = true;
					labelTitle.Text = "Update failed";
					break;

				default:
					break;
			}
		}

		private void OnCsrDfuStarted(DfuState state, DfuResultCode result, DfuOperation operation)
		{
			Trace.WriteLine("OnCsrDfuStarted: state: " + state + ", result: " + result + ", operation: " + operation);
			// Invoke blocks this callback's thread until the UI update has run.
			owner.Invoke(new MethodInvoker(delegate
			{
				progressBarCurrentOperation.Value = 0;
				progressBarCurrentOperation.Style = ProgressBarStyle.Blocks;
			}));
		}

		private void OnCsrDfuProgress(DfuState state, DfuResultCode result, DfuOperation operation, int bytesDone, int bytesTotal, int percent)
		{
			Trace.WriteLine("OnCsrDfuProgress: state: " + state + ", result: " + result + ", operation: " + operation + ", percent: " + percent);
			owner.Invoke(new MethodInvoker(delegate
			{
				// Saving to flash has no byte counts, so the bar switches to marquee.
				if (operation == DfuOperation.SAVING_TO_FLASH)
				{
					labelStatus.Text = Resources.VerifyingDownload;
					progressBarCurrentOperation.Value = progressBarCurrentOperation.Maximum;
					progressBarCurrentOperation.Style = ProgressBarStyle.Marquee;
				}
				else if (operation == DfuOperation.SENDING_DATA && currentCsrDfuState == CsrDfuState.StartDownload && bytesTotal != 0)
				{
					labelStatus.Text = String.Format(Resources.BytesDoneProgress, bytesDone, bytesTotal);
					progressBarCurrentOperation.Value = 100 * bytesDone / bytesTotal;
				}
			}));
		}

		/// <summary>
		/// Re-enters itself on the UI thread, then moves the CsrDfuApi chain forward by one step:
		/// Reconfigure to Download, Download to Manifest, Manifest to Idle. Any result other than
		/// DFU_SUCCESS aborts, whatever the step.
		/// </summary>
		private void OnCsrDfuCompleted(DfuState state, DfuResultCode result, DfuOperation operation)
		{
			// If called from worker thread, execute on the UI thread
			if (owner.InvokeRequired)
			{
				owner.Invoke(new DfuApi.CompletedDelegate(OnCsrDfuCompleted), new object[] { state, result, operation });
				return;
			}

			Trace.WriteLine("OnCsrDfuCompleted: state: " + state + ", result: " + result + ", operation: " + operation);

			// The bar is filled when each step completes; OnCsrDfuStarted resets it to 0 when the
			// next step begins.
			progressBarCurrentOperation.Style = ProgressBarStyle.Blocks;
			progressBarCurrentOperation.Value = progressBarCurrentOperation.Maximum;

			if (result == DfuResultCode.DFU_SUCCESS)
			{
				switch (currentCsrDfuState)
				{
					case CsrDfuState.StartReconfigure:
						currentCsrDfuState = CsrDfuState.StartDownload;
						labelStatus.Text = Resources.DownloadingFirmware;
						switch (mainState)
						{
							case MainState.UPDATING_BASE_BLUECORE:
								// A false return means the step could not be started, so no
								// completion callback will follow and the update is aborted here.
								if (!owner.CsrDfuApi.StartDownload(buildVectorInfo.BluetoothFirmwareFilename))
									ShowErrorAndAbort("Operation failed (StartDownload)");
								break;

							case MainState.UPDATING_HEADSET:
								string filename = buildVectorInfo.HeadsetFirmwareFilename;
								if (filename != null)
								{
									if (!owner.CsrDfuApi.StartDownload(filename))
										ShowErrorAndAbort("Operation failed (StartDownload)");
								}
								else
								{
									// Special case where headset is updated in base processor reconfiguration mode.
									// This may happen if the FenteVel was not able to force the headset
									// into the reconfiguration state.
									currentCsrDfuState = CsrDfuState.StartManifest;
									if (!owner.CsrDfuApi.StartManifest())
										ShowErrorAndAbort("Operation failed (StartManifest)");
								}
								break;

							default:
								ShowErrorAndAbort("Unexpected main state");
								break;
						}
						break;

					// Both CsrDfuApi targets finish with a manifest; any other mainState here
					// aborts.
					case CsrDfuState.StartDownload:
						currentCsrDfuState = CsrDfuState.StartManifest;
						labelStatus.Text = Resources.RestoringDevice;
						switch (mainState)
						{
							case MainState.UPDATING_BASE_BLUECORE:
								if (!owner.CsrDfuApi.StartManifest())
									ShowErrorAndAbort("Operation failed (StartManifest)");
								break;
							case MainState.UPDATING_HEADSET:
								if (!owner.CsrDfuApi.StartManifest())
									ShowErrorAndAbort("Operation failed (StartManifest)");
								break;

							default:
								ShowErrorAndAbort("Unexpected state");
								break;
						}
						break;

					case CsrDfuState.StartManifest:
						currentCsrDfuState = CsrDfuState.Idle;
						labelStatus.Text = Resources.FirmwareUpdateCompleted;

						// Base Bluetooth moves on at once. After a headset manifest, the 6 s timer
						// calls UpdateNextTarget later, and errors from then on include the
						// headset removal step.
						if (mainState != MainState.UPDATING_HEADSET)
							UpdateNextTarget();
						else
						{
							headsetMustBeRemovedBeforeRecovery = true;
							timerNextTarget.Start();
						}
						break;
				}
			}
			else
			{
				ShowErrorAndAbort(Resources.FirmwareDownloadFailed);
			}
		}

		/// <summary>
		/// Re-enters itself on the UI thread. Done is the only status that moves to the next
		/// target, which for a two-part base processor update starts part 2. Every failure or
		/// unlisted status aborts, and the unlisted ones also trace stErrorCode.
		/// </summary>
		private void OnSTM32Progress(Status status, int percent, UInt32 stErrorCode)
        {
            // If called from worker thread, execute on the UI thread
            if (owner.InvokeRequired)
            {
                owner.Invoke(new StDfuWrapper.StDfuApi.ProgressHandler(OnSTM32Progress), 
                    new object[] { status, percent, stErrorCode });
                return;
            }

			Trace.WriteLine(String.Format("OnSTM32Progress: {0} {1}%", status, percent));

			switch (status)
			{
                case StDfuWrapper.Status.Verify:
					labelStatus.Text = "Erasing flash...";
					progressBarCurrentOperation.Value = percent;
					break;

                case StDfuWrapper.Status.Write:
                    labelStatus.Text = "Writing flash...";
					progressBarCurrentOperation.Value = percent;
					break;

                case StDfuWrapper.Status.Done:
					labelStatus.Text = "Completed";
					progressBarCurrentOperation.Value = percent;
					UpdateNextTarget();
					break;

				case StDfuWrapper.Status.FlashEraseFailed:
					ShowErrorAndAbort("Flash erase failed");
					break;

				case StDfuWrapper.Status.FlashWriteFailed:
					ShowErrorAndAbort("Flash write failed");
					break;

				case StDfuWrapper.Status.WriteFlashMemoryLocationFailed:
                    Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                    ShowErrorAndAbort("Update failed");
					break;

				default:
                    Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                    ShowErrorAndAbort("Update failed");
					break;
			}
		}

        /// <summary>
        /// Stopping first makes each Start produce exactly one call to UpdateNextTarget.
        /// </summary>
        private void timerNextTarget_Tick(object sender, EventArgs e)
        {
            timerNextTarget.Stop();
            UpdateNextTarget();
        }

        /// <summary>
        /// Starts the first flagged target in priority order and clears its flag only after the
        /// start succeeds. It returns false after ShowErrorAndAbort if a start fails. When no flags
        /// remain it queues COMPLETED and returns true.
        /// </summary>
        private bool UpdateNextTarget()
        {
            // Passing ES_SYSTEM_REQUIRED without ES_CONTINUOUS resets the system idle timer once.
            // It is repeated for each target so the machine stays awake during a long update.
            NativeMethods.SetThreadExecutionState(NativeMethods.ES_SYSTEM_REQUIRED);
            int downloadCount = GetRemainingDownloads();

            if (buildVectorInfo.UpdateHeadsetFirmware)
			{
				EnterState(MainState.UPDATING_HEADSET);
				labelTitle.Text = "Updating headset firmware";
				labelStatus.Text = Resources.ReconfiguringDevice;

				if (!owner.CsrDfuApi.CreateUSB(buildVectorInfo.HeadsetDfuDeviceName))
				{
					ShowErrorAndAbort(Resources.FirmwareUpdateStartFailed);
					return false;
				}

				// Set before StartReconfigure, so the completion callback for that step finds the
				// right state.
				this.currentCsrDfuState = CsrDfuState.StartReconfigure;
				if (!owner.CsrDfuApi.StartReconfigure())
				{
					ShowErrorAndAbort(Resources.FirmwareUpdateStartFailed);
					return false;
				}

				buildVectorInfo.UpdateHeadsetFirmware = false;
			}
			else if (buildVectorInfo.UpdateGraphics)
			{
				EnterState(MainState.UPDATING_BASE_GRAPHICS);
				labelTitle.Text = "Updating graphics";
				labelStatus.Text = "";

				StDfuWrapper.ReturnCode ret = owner.StDfuApi.FirmwareUpdate(
					                                 MainForm.GN_OBROLIN_USB_VENDOR_ID,
					                                 MainForm.APACHE_BASE_STM32_DFU_USB_PRODUCT_ID,
					                                 buildVectorInfo.BaseProcessorDfuDeviceName,
					                                 buildVectorInfo.GraphicsFilename);

				if (ret != StDfuWrapper.ReturnCode.Success)
				{
					ShowErrorAndAbort(Resources.FirmwareUpdateStartFailed);
					return false;
				}

				buildVectorInfo.UpdateGraphics = false;
			}
			else if (buildVectorInfo.UpdateLanguagePack)
			{
				EnterState(MainState.UPDATING_BASE_LANGPACK);
				labelTitle.Text = "Updating language pack";
				labelStatus.Text = "";

                StDfuWrapper.ReturnCode ret = owner.StDfuApi.FirmwareUpdate(
					                                 MainForm.GN_OBROLIN_USB_VENDOR_ID,
					                                 MainForm.APACHE_BASE_STM32_DFU_USB_PRODUCT_ID,
					                                 buildVectorInfo.BaseProcessorDfuDeviceName,
					                                 buildVectorInfo.LanguagePackFilename);

				if (ret != StDfuWrapper.ReturnCode.Success)
				{
					ShowErrorAndAbort(Resources.FirmwareUpdateStartFailed);
					return false;
				}

				buildVectorInfo.UpdateLanguagePack = false;
			}
			else if (buildVectorInfo.UpdateBaseProcessorFirmware)
			{
				// Runs in two passes when an external-flash file exists. Part 1 leaves the flag
				// set so the next Done returns to this branch. Part 2 sees
				// UPDATING_BASE_ARM_EXTERNAL_FLASH, writes the internal file and clears the flag.
				string filename;

				if (mainState == MainState.UPDATING_BASE_ARM_EXTERNAL_FLASH)
				{
					labelTitle.Text = "Updating base processor firmware (part 2 of 2)";
					filename = buildVectorInfo.BaseProcessorFirmwareFilename;
					EnterState(MainState.UPDATING_BASE_ARM_INTERNAL_FLASH);
					buildVectorInfo.UpdateBaseProcessorFirmware = false;
				}
				else if (buildVectorInfo.BaseProcessorExtFlashFirmwareFilename != null)
				{
					labelTitle.Text = "Updating base processor firmware (part 1 of 2)";

					filename = buildVectorInfo.BaseProcessorExtFlashFirmwareFilename;
					EnterState(MainState.UPDATING_BASE_ARM_EXTERNAL_FLASH);
				}
				else
				{
					labelTitle.Text = "Updating base processor firmware";

					filename = buildVectorInfo.BaseProcessorFirmwareFilename;
					EnterState(MainState.UPDATING_BASE_ARM_INTERNAL_FLASH);
					buildVectorInfo.UpdateBaseProcessorFirmware = false;
				}

				labelStatus.Text = "";

                StDfuWrapper.ReturnCode ret = owner.StDfuApi.FirmwareUpdate(
					                                 MainForm.GN_OBROLIN_USB_VENDOR_ID,
					                                 MainForm.APACHE_BASE_STM32_DFU_USB_PRODUCT_ID,
					                                 buildVectorInfo.BaseProcessorDfuDeviceName,
					                                 filename);

				if (ret != StDfuWrapper.ReturnCode.Success)
				{
					ShowErrorAndAbort(Resources.FirmwareUpdateStartFailed);
					return false;
				}
			}
			else if (buildVectorInfo.UpdateBluetoothFirmware)
			{
				EnterState(MainState.UPDATING_BASE_BLUECORE);
				labelTitle.Text = "Updating base Bluetooth firmware";
				labelStatus.Text = Resources.ReconfiguringDevice;

				if (!owner.CsrDfuApi.CreateUSB(buildVectorInfo.BluetoothProcessorDfuDeviceName))
				{
					ShowErrorAndAbort(Resources.FirmwareUpdateStartFailed);
					return false;
				}

				this.currentCsrDfuState = CsrDfuState.StartReconfigure;
				if (!owner.CsrDfuApi.StartReconfigure())
				{
					ShowErrorAndAbort(Resources.FirmwareUpdateStartFailed);
					return false;
				}

				buildVectorInfo.UpdateBluetoothFirmware = false;
			}
			else
			{
				// Every target has started and finished, so the page waits for the device to
				// restart.
				EnterStateAsync(MainState.COMPLETED);
			}

            progressBarCurrentOperation.Style = ProgressBarStyle.Blocks;
			// downloadCount is taken before this target's flag is cleared, so the bar shows
			// finished targets only. With 5 targets it shows 0% while the first runs and 20% while
			// the second runs. Both base processor parts show the same value, because that flag is
			// cleared only when part 2 starts. With no targets at all, COMPLETED fills the bar.
			if (totalDownloads > 0)
			{
				progressBarTotal.Value = 100 * (totalDownloads - downloadCount) / totalDownloads;
			}
			return true;
		}

		/// <summary>
		/// Counts the set flags, from 0 to 5. The base processor counts once even when it takes two
		/// passes.
		/// </summary>
		private int GetRemainingDownloads()
		{
			int cnt = 0;

			if (buildVectorInfo.UpdateHeadsetFirmware)
				cnt++;
			if (buildVectorInfo.UpdateGraphics)
				cnt++;
			if (buildVectorInfo.UpdateLanguagePack)
				cnt++;
			if (buildVectorInfo.UpdateBaseProcessorFirmware)
				cnt++;
			if (buildVectorInfo.UpdateBluetoothFirmware)
				cnt++;

			return cnt;
		}

		/// <summary>
		/// Hides the duration note and builds the message with recovery steps; the headset variant
		/// adds a removal step. MessageBox.Show blocks until the user closes it, and only then does
		/// labelStatus get the short message and the page enter ERROR.
		/// </summary>
		private void ShowErrorAndAbort(String errorMsg)
		{
            labelBottomStatus.Visible = false;
			String msg = errorMsg;

			if (headsetMustBeRemovedBeforeRecovery)
			{
				msg += "\n\nTo recover the device follow these steps:\n" +
					   "1. Exit the Firmware Updater.\n" +
					   "2. Unplug the device from the computer.\n" +
					   "3. Remove the headset from the base.\n" +
					   "4. Power the device off and on.\n" +
					   "5. Wait for the touchscreen on the device to turn white.\n" +
					   "6. Plug the device in to the same USB port again.\n" +
					   "7. Run the Firmware Updater again.";
			}
			else
			{
				msg += "\n\nTo recover the device follow these steps:\n" +
					   "1. Exit the Firmware Updater.\n" +
					   "2. Unplug the device from the computer.\n" +
					   "3. Power the device off and on.\n" +
					   "4. Wait for the touchscreen on the device to turn white.\n" +
					   "5. Plug the device in to the same USB port again.\n" +
					   "6. Run the Firmware Updater again.";
			}

			MessageBox.Show(msg, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

			labelStatus.Text = errorMsg;
			EnterState(MainState.ERROR);
		}

		/// <summary>
		/// Tells the device the update is finished, enables Next and Cancel, and clears the saved
		/// recovery settings. If SendCommand throws, the page enters ERROR and the settings stay
		/// saved for a later recovery run.
		/// </summary>
		private void OnFirmwareUpdateCompleted(Device device)
		{
			try
			{
				Trace.WriteLine("Calling SendCommand(\"SYSTEM_FIRMWARE_UPDATE_COMPLETED\")");

				device.SendCommand("SYSTEM_FIRMWARE_UPDATE_COMPLETED");
				owner.EnableNextButton(true);
				allowCancel = true;

				labelStatus.Text = "System update completed";

				labelBottomStatus.Visible = false;
				
				//Reset Settings
				Settings.Default.RecoveryFirmwareFilename = "";
				Settings.Default.RecoveryProductId = 0;
				Settings.Default.Save();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("SendCommand(\"SYSTEM_FIRMWARE_UPDATE_COMPLETED\") exception:" + ex.Message);
				ShowErrorAndAbort("Failed to finalize firmware update");
			}
		}

		/// <summary>
		/// Disposes components, which owns timerNextTarget.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout for the page. It also sets the timer's 6000 ms interval and wires its
		/// Tick to timerNextTarget_Tick.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			this.panel1 = new Panel();
			this.labelBottomStatus = new Label();
			this.labelTitle = new Label();
			this.label1 = new Label();
			this.progressBarTotal = new ProgressBar();
			this.progressBarCurrentOperation = new ProgressBar();
			this.labelStatus = new Label();
			this.timerNextTarget = new Timer(this.components);
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.panel1.Controls.Add(this.labelBottomStatus);
			this.panel1.Controls.Add(this.labelTitle);
			this.panel1.Controls.Add(this.label1);
			this.panel1.Controls.Add(this.progressBarTotal);
			this.panel1.Controls.Add(this.progressBarCurrentOperation);
			this.panel1.Controls.Add(this.labelStatus);
			this.panel1.Location = new Point(12, 12);
			this.panel1.Name = "panel1";
			this.panel1.Size = new Size(463, 282);
			this.panel1.TabIndex = 0;
			// 
			// labelBottomStatus
			// 
			this.labelBottomStatus.AutoSize = true;
			this.labelBottomStatus.Location = new Point(3, 210);
			this.labelBottomStatus.Name = "labelBottomStatus";
			this.labelBottomStatus.Size = new Size(434, 13);
			this.labelBottomStatus.TabIndex = 11;
			this.labelBottomStatus.Text = "Note: A full system update takes several minutes to complete. Do not cancel the operation.";
			// 
			// labelTitle
			// 
			this.labelTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.labelTitle.Location = new Point(3, 8);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new Size(457, 20);
			this.labelTitle.TabIndex = 10;
			this.labelTitle.Text = "Updating firmware";
			this.labelTitle.TextAlign = ContentAlignment.BottomCenter;
			// 
			// label1
			// 
			this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.label1.Location = new Point(3, 125);
			this.label1.Name = "label1";
			this.label1.Size = new Size(457, 19);
			this.label1.TabIndex = 9;
			this.label1.Text = "Overall progress";
			this.label1.TextAlign = ContentAlignment.BottomCenter;
			// 
			// progressBarTotal
			// 
			this.progressBarTotal.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.progressBarTotal.Location = new Point(6, 149);
			this.progressBarTotal.Name = "progressBarTotal";
			this.progressBarTotal.Size = new Size(451, 23);
			this.progressBarTotal.TabIndex = 8;
			// 
			// progressBarCurrentOperation
			// 
			this.progressBarCurrentOperation.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.progressBarCurrentOperation.Location = new Point(6, 80);
			this.progressBarCurrentOperation.Name = "progressBarCurrentOperation";
			this.progressBarCurrentOperation.Size = new Size(451, 23);
			this.progressBarCurrentOperation.TabIndex = 7;
			// 
			// labelStatus
			// 
			this.labelStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.labelStatus.Location = new Point(3, 46);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new Size(457, 20);
			this.labelStatus.TabIndex = 6;
			this.labelStatus.Text = "Downloading...";
			this.labelStatus.TextAlign = ContentAlignment.BottomCenter;
			// 
			// timerNextTarget
			// 
			this.timerNextTarget.Interval = 6000;
			this.timerNextTarget.Tick += new EventHandler(this.timerNextTarget_Tick);
			// 
			// ApacheDownloadPage
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(487, 306);
			this.Controls.Add(this.panel1);
			this.Name = "ApacheDownloadPage";
			this.Text = "Apache Download Page";
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
