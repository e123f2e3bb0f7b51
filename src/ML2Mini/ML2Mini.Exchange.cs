/*
 * Runs a sequence of stored data exchanges with a control unit over a connection, one exchange
 * list per step, with attemptCount selecting the current step. The connection-state handler
 * updates status text and the progress bar, and starts ProcessExchange once the unit is connected
 * at 100 percent. ProcessExchange picks a protocol-specific call from the step's first exchange
 * and sets isRunning so no second step starts meanwhile. ResetSession then either advances
 * attemptCount or clears exchangeStorages and reports the outcome, and StopPolling halts the
 * stopwatch and poll timer.
 */
using System;
using System.Windows.Forms;
using CarAPILib;
using CarExchangeStorageLib;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		/// <summary>
		/// The value o serves twice: it is truncated to int for the progress bar (99.7 shows as 99)
		/// and compared with 100.0 to decide whether exchanges may start.
		/// </summary>
		private void ML2Mini_ConnectionStateChanged(CarAPILib.ConnectionState e, double o)
		{
			switch (e)
			{
				case ConnectionState.STATE_CONNECTING:
					{
						statusLabel2.Text = StringTable.LocalizedStrings.GetString(14646);
						ClearDataPoints();
						break;
					}
				case ConnectionState.STATE_CONNECTED:
					{
						statusLabel2.Text = StringTable.LocalizedStrings.GetString(14672);
						B_SaveFile.Text = StringTable.LocalizedStrings.GetString(14696);
						ecuComboBox.Visible = false;

						string strError;
						// A rejected connection resets it and returns early, so the progress bar
						// update at the end of this method is skipped for that call.
						if (null != ecuHelper && !ecuHelper.OnECUConnected(out strError))
						{
							ResetConnection();

							if (!string.IsNullOrEmpty(strError))
								MessageBox.Show(strError);
							return;
						}

						// Fully connected, start the exchanges
						if (100.0 == o)
							ProcessExchange();
						break;
					}
				case ConnectionState.STATE_INITIALIZING:
					{
						statusLabel2.Text = StringTable.LocalizedStrings.GetString(14718);
						break;
					}
				case ConnectionState.STATE_IDENTIFYING:
					{
						statusLabel2.Text = StringTable.LocalizedStrings.GetString(14738);
						break;
					}
				case ConnectionState.STATE_READING_DESCRIPTION:
					{
						statusLabel2.Text = StringTable.LocalizedStrings.GetString(14766);
						break;
					}
				case ConnectionState.STATE_READY:
					{
						statusLabel2.Text = StringTable.LocalizedStrings.GetString(14790);
						break;
					}
				// Undoes what STATE_CONNECTED changed: the unit combo box is shown again and the
				// save button text is switched back.
				case ConnectionState.STATE_CONNECTION_BROKEN:
					{
						statusLabel2.Text = StringTable.LocalizedStrings.GetString(14824);
						B_SaveFile.Text = StringTable.LocalizedStrings.GetString(14846);
						ecuComboBox.Visible = true;
						break;
					}
			} // switch (e)

			progressBar.Value = (int)o;
		}

		private void ProcessExchange()
		{
			// The isRunning check keeps a step from being started again while the previous one has
			// not been settled through ResetSession.
			if (null == exchangeStorages || 0 == exchangeStorages.Count || isRunning)
				return;

			// A step with no exchanges returns before the stopwatch and poll timer are touched.
			if (0u >= exchangeStorages[attemptCount].Count)
				return;

			// Timing starts with the first step
			if (0 == attemptCount)
			{
				// Resetting only on step 0 lets the stopwatch measure the whole sequence rather
				// than each step.
				stopwatch.Reset();
				stopwatch.Start();
			}
			pollTimer.Enabled = true;

			// Get the exchange
			CarExchangeStorageLib.IExchangeData eData = (CarExchangeStorageLib.IExchangeData)exchangeStorages[attemptCount].GetExchangeData(0u);
			if (CarExchangeStorageLib.Packet_PacketType.Scripted == eData.Packet_Type)
				eData = (CarExchangeStorageLib.IExchangeData)(eData as CarExchangeStorageLib.IScriptableExchangeData).Resolve();

			// Execute the exchange
			bool bPerformOK = false;
			// With no exchange to inspect, the connection's protocol type decides instead; BMWFAST
			// and any unlisted type leave bPerformOK false and so take the error path below.
			if (null == eData)
			{
				switch (connectionControl.ProtocolType)
				{
					case ProtocolType.PROTOCOLTYPE_KWP2000:
						bPerformOK = CheckKwp2000Exchange();
						break;
					case ProtocolType.PROTOCOLTYPE_BMWFAST:
						break;
					case ProtocolType.PROTOCOLTYPE_ISO15765:
						bPerformOK = CheckIso15765Exchange();
						break;
					case ProtocolType.PROTOCOLTYPE_SCRIPT:
						bPerformOK = CheckScriptExchange();
						break;
				}
			}
			else
			{
				// Packet types other than KWP2000 and ISO15765 also leave bPerformOK false.
				CarExchangeStorageLib.Packet_PacketType eLastPacketType = eData.Packet_Type;
				if (CarExchangeStorageLib.Packet_PacketType.KWP2000 == eLastPacketType)
					bPerformOK = CheckKwp2000Exchange();
				else if (CarExchangeStorageLib.Packet_PacketType.ISO15765 == eLastPacketType)
					bPerformOK = CheckIso15765Exchange();
			}

			if (bPerformOK)
			{
				// Shows the one-based step against the total, e.g. attemptCount 0 with 3 storages
				// gives 1 and 3.
				detailLabel.Text = string.Concat(attemptCount + 1, StringTable.LocalizedStrings.GetString(14950), exchangeStorages.Count);
				isRunning = true;
				return;
			}

			StopPolling();
			// An empty LastError drops the formatted error suffix from the message.
			string strError = (string)carApi.LastError;
			MessageBox.Show(string.Concat(new object[]
			{
				StringTable.LocalizedStrings.GetString(14870),
				attemptCount + 1,
				StringTable.LocalizedStrings.GetString(14928),
				exchangeStorages.Count,
				"" == strError ? "" : string.Format(StringTable.LocalizedStrings.GetString(14940), strError)
			}));

			// Flush the exchange list
			exchangeStorages = null;
			isRunning = false;
		}

		private bool CheckKwp2000Exchange()
		{
			// This string tags the exchange so that SetStepProgress and ReportResult can ignore
			// notifications belonging to other service functions.
			string strServiceFunction = StringTable.LocalizedStrings.GetString(14956);

			CarAPILib.IKWP2000 eProto = (IKWP2000)connectionControl;
			CarAPILib.IKWP2000Exchange e = (IKWP2000Exchange)connectionControl.ExchangeInterface;
			// The casts throw if connectionControl or its exchange interface does not implement
			// the KWP2000 interfaces; the result is ExchangeData's success flag.
			if (!e.ExchangeData((CarAPILib.IExchangeStorage)exchangeStorages[attemptCount], strServiceFunction, false, eProto.SelectorAddress, eProto.SelectedAddress))
			{
				return false;
			}
			return true;
		}

		private bool CheckIso15765Exchange()
		{
			string strServiceFunction = StringTable.LocalizedStrings.GetString(14956);

			CarAPILib.IISO15765 eProto = (IISO15765)connectionControl;
			CarAPILib.IISOTP e = (IISOTP)connectionControl.ExchangeInterface;
			// Same pattern as the KWP2000 case, addressing by send and receiver IDs instead of
			// selector addresses.
			if (!e.ExchangeData((CarAPILib.IExchangeStorage)exchangeStorages[attemptCount], strServiceFunction, false, eProto.SendId, eProto.ReceiverId))
			{
				return false;
			}
			return true;
		}

		private bool CheckScriptExchange()
		{
			string strServiceFunction = StringTable.LocalizedStrings.GetString(14956);

			CarAPILib.IScript eProto = (IScript)connectionControl;
			CarAPILib.IScriptExchange e = (IScriptExchange)connectionControl.ExchangeInterface;
			// Script exchanges take no addressing arguments.
			if (!e.ExchangeData((CarAPILib.IExchangeStorage)exchangeStorages[attemptCount], strServiceFunction, false)) 
			{
				return false;
			}
			return true;
		}

		private void SetStepProgress(CarAPILib.IExchangeStorage storage, object serviceFunction, uint stepIndex, uint stepCount)
		{
			StepContext context = new StepContext();
			context.currentStepIndex = stepIndex;
			context.sequenceSize = stepCount;
			context.form = this;

			// String values are compared, so other service functions return without touching the
			// UI; Invoke then runs the notification on the form's thread and waits for it.
			if (StringTable.LocalizedStrings.GetString(14956) != (string)serviceFunction)
				return;

			Invoke(new MethodInvoker(context.NotifySequence));
		}

		private void ReportResult(CarAPILib.IExchangeStorage storage, object serviceFunction, bool succeeded)
		{
			ResultContext context = new ResultContext();
			context.succeeded = succeeded;
			context.form = this;

			if (StringTable.LocalizedStrings.GetString(14956) != (string)serviceFunction)
				return;

			Invoke(new MethodInvoker(context.NotifyResult));
		}

		private void UpdateProgressPercent(uint done, uint total)
		{
			// The arithmetic is unsigned and integer: done 3 of total 8 gives 300 / 8 = 37; total
			// must be nonzero.
			int nDone = (int)((done * 100u) / total);
			progressBar.Value = nDone;

			statusLabel2.Text = string.Concat(new object[]
			{
				nDone,
				StringTable.LocalizedStrings.GetString(14970),
				done,
				StringTable.LocalizedStrings.GetString(14950),
				total,
				StringTable.LocalizedStrings.GetString(14554)
			});
		}

		private void ResetSession(bool bSuccess)
		{
			if (bSuccess)
			{
				if (null != exchangeStorages)
				{
					// Is there another step
					if (exchangeStorages.Count - 1 > attemptCount)
					{
						attemptCount++;
						isRunning = false;
						return;
					}

					// All finished
					exchangeStorages = null;
					isRunning = false;
					detailLabel.Text = "";
					stopwatch.Stop();
					pollTimer.Enabled = false;
					StopPolling();
					MessageBox.Show(StringTable.LocalizedStrings.GetString(15096));
					return;
				}

				// A success reported with no exchange list still shows the completion message.
				exchangeStorages = null;
				isRunning = false;
				detailLabel.Text = "";
				StopPolling();
				MessageBox.Show(StringTable.LocalizedStrings.GetString(15096));
				return;
			}

			StopPolling();
			string strError = (string)carApi.LastError;

			if (null != exchangeStorages)
			{
				string strMsg = string.Concat(new object[]
				{
					StringTable.LocalizedStrings.GetString(14870),
					attemptCount + 1,
					StringTable.LocalizedStrings.GetString(14928),
					exchangeStorages.Count,
					"" == strError ? "" : string.Format(StringTable.LocalizedStrings.GetString(14940), strError),
					StringTable.LocalizedStrings.GetString(14980)
				});
				// Answering Yes writes and opens a log through a Service built on the current
				// connection.
				if (MessageBox.Show(strMsg, StringTable.LocalizedStrings.GetString(4500), MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					Service service = new Service(true, connectionControl);
					service.SaveAndOpenLogFile();
				} // if yes
			}
			else
			{
				// Without an exchange list there is no step number to show, so only the error text
				// is formatted in.
				MessageBox.Show(string.Format(StringTable.LocalizedStrings.GetString(15040), "" == strError ? "" : string.Format(StringTable.LocalizedStrings.GetString(14940), strError)));
			}

			// Flush the exchange list
			exchangeStorages = null;
			isRunning = false;
			detailLabel.Text = "";
		}

		/// <summary>
		/// Shared by the failure and completion paths; it leaves isRunning and exchangeStorages for
		/// the caller to clear.
		/// </summary>
		private void StopPolling()
		{
			stopwatch.Stop();
			pollTimer.Enabled = false;
		}
	}
}
