using System;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Linq;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		#region ButtonHandlers
		/// <summary>
		/// Function to read the ECU flash into a file chosen by the user
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ReadEcuData(object sender, EventArgs e)
		{
			if (this.ecuHelper == null)
			{
				MessageBox.Show("Select an ECU applicable to the file selected", "ECU selection");
				return;
			}

			// The default name is the combo text, an underscore and a 15-character stamp, e.g.
			// "X_20240101_093000" when the text is "X".
			this.saveFileDialog.FileName = string.Concat(this.ecuComboBox.Text, "_", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
			if (DialogResult.OK != this.saveFileDialog.ShowDialog())
			{
				return;
			}

			logHelper.Write(ServiceAPILib.LogStringType.lstEvent, string.Concat(this.ecuComboBox.SelectedItem.ToString(),
				", Action = ReadHEX, FileName = ", this.saveFileDialog.FileName));

			System.Collections.Generic.List<CarExchangeStorageLib.IExchangeStorage> sequence = new System.Collections.Generic.List<CarExchangeStorageLib.IExchangeStorage>();
			if (!this.ecuHelper.GenerateReadSequence(ref sequence, this.saveFileDialog.FileName))
			{
				MessageBox.Show("Failed to generate the sequence for the selected ECU");
				return;
			}

			// The counters are reset before the new list goes into exchangeStorages, so the new
			// sequence starts with zero attempts.
			attemptCount = 0;
			isRunning = false;
			this.exchangeStorages = sequence;
		}

		/// <summary>
		/// Function to write a file chosen by the user into the ECU
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void WriteEcuData(object sender, EventArgs e)
		{
			if (this.ecuHelper == null)
			{
				MessageBox.Show("Select an ECU applicable to the file selected", "ECU selection");
				return;
			}

			if (DialogResult.OK != this.openFileDialog.ShowDialog())
			{
				return;
			}

			logHelper.Write(ServiceAPILib.LogStringType.lstEvent, string.Concat(this.ecuComboBox.SelectedItem.ToString(),
				", Action = WriteHEX, FileName = ", this.openFileDialog.FileName));

			byte[] data;
			using (System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.OpenRead(this.openFileDialog.FileName), System.Text.Encoding.ASCII))
			{
				// The cast to int limits the file to int.MaxValue bytes. The ASCII encoding has no
				// effect on ReadBytes.
				data = reader.ReadBytes((int)reader.BaseStream.Length);
			}

			System.Collections.Generic.List<CarExchangeStorageLib.IExchangeStorage> sequence = new System.Collections.Generic.List<CarExchangeStorageLib.IExchangeStorage>();
			try
			{
				if (!this.ecuHelper.GenerateWriteSequence(ref sequence, data, this.openFileDialog.FileName))
				{
					MessageBox.Show("Failed to generate the sequence for the selected ECU");
					return;
				}
			}
			catch (System.Exception x)
			{
				// On a checksum failure the error and the raw file bytes are logged, and the
				// sequence built so far is dropped.
				logHelper.Write(ServiceAPILib.LogStringType.lstError,
					string.Concat("Failed to execute the check sum sequence with error: ", x.Message));
				logHelper.WriteData(this.openFileDialog.FileName, data);
				return;
			}
			attemptCount = 0;
			isRunning = false;
			this.exchangeStorages = sequence;
		}

		/// <summary>
		/// Function to run the utilities sequence of the selected ECU
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void RunUtilities(object sender, EventArgs e)
		{
			if (this.ecuHelper == null)
			{
				MessageBox.Show("Select an ECU applicable to the file selected", "ECU selection");
				return;
			}

			logHelper.Write(ServiceAPILib.LogStringType.lstEvent, string.Concat(this.ecuComboBox.SelectedItem.ToString(), ", Action = Utilities"));

			System.Collections.Generic.List<CarExchangeStorageLib.IExchangeStorage> sequence = new System.Collections.Generic.List<CarExchangeStorageLib.IExchangeStorage>();
			// Utilities take no input file, so null is passed in its place.
			if (this.ecuHelper.GenerateUtilitiesSequence(ref sequence, null))
			{
				attemptCount = 0;
				isRunning = false;
				this.exchangeStorages = sequence;
			}
			else
			{
				MessageBox.Show("Failed to generate the sequence for the selected ECU");
			}
		}
		#endregion

		#region UtilityHandlers
		/// <summary>
		/// Function to save the XML nodes of the exchange storages into one XMLDOM document
		/// </summary>
		/// <param name="_xml"></param>
		/// <param name="fileName"></param>
		void SaveXmlDocument(ref List<CarExchangeStorageLib.IExchangeStorage> _xml, string fileName)
		{
			// Create DOM document object
			MSXML2.IXMLDOMDocument domDoc = new MSXML2.DOMDocumentClass();
			// If the root cannot be created, the method returns and nothing is saved.
			if (!domDoc.loadXML("<Sequences/>"))
			{
				return;
			}

			MSXML2.IXMLDOMNode root = domDoc.documentElement;
			foreach (CarExchangeStorageLib.IExchangeStorage ies in _xml)
			{
				// Each storage's node is cast to the MSXML node interface and appended to the root
				// in list order.
				CarExchangeStorageLib.IXMLDOMNode xmlData = (CarExchangeStorageLib.IXMLDOMNode)ies.AsXmlNode;
				root.appendChild((MSXML2.IXMLDOMNode)xmlData);
			}

			domDoc.save(fileName);
		}

		/// <summary>
		/// Function to apply the state of the checkbox to the form
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ApplyCheckBoxState(object sender, EventArgs e)
		{
			this.TopMost = ((CheckBox)sender).Checked;
		}

		/// <summary>
		/// Function to open the service of the API
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OpenServiceLink(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// A right click opens a modeless window that is always told it is connected. The ECU
			// list is not refreshed afterwards.
			if (System.Windows.Forms.MouseButtons.Right == e.Button)
			{
				Service rightService = new Service(true, connectionControl);
				rightService.Show();
				return;
			}

			bool connected = carApi.ConnectionAvailable;
			Service service = new Service(connected, connectionControl);
			service.ShowDialog();
			service.Dispose();
			// The ECU list is rebuilt and the connection retried only if there was no connection
			// before the dialog opened.
			if (!connected)
			{
				PopulateEcuList();
				ConnectSelectedEcu();
			}
		}
		#endregion


		#region ECU Select combobox
		/// <summary>
		/// Function to customize the properties of the combobox
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DrawComboItem(object sender, DrawItemEventArgs e)
		{
			// The index is -1 when there is no item to draw, such as an empty list.
			if (e.Index < 0)
				return;
			ComboBox comboBox = (ComboBox)sender;
			ML2Mini.ComboBoxItem cmbi = (ML2Mini.ComboBoxItem)comboBox.Items[e.Index];

			Font baseFont = comboBox.Font;
			Font f;
			Brush brush;
			// If the item represents a parent item set the font style to bold
			if (cmbi.Selectable)
			{
				brush = Brushes.Black;
				f = new Font(baseFont, FontStyle.Regular);
			}
			else if (cmbi.PItem)
			{
				brush = Brushes.Black;
				f = new Font(baseFont, FontStyle.Bold);
			}
			else
			{
				brush = Brushes.Gray;
				f = new Font(baseFont, FontStyle.Regular);
			}

			e.DrawBackground();

			// Indent the item for every parent it has
			float indent = 0f;
			// Each ancestor adds 15 pixels, so a grandchild is drawn 30 pixels in and its width
			// shrinks by the same amount.
			for (ML2Mini.ComboBoxItem parent = cmbi.Parent; parent != null; parent = parent.Parent)
			{
				indent += 15f;
			}

			e.Graphics.DrawString(cmbi.ToString(), f, brush, new RectangleF(e.Bounds.X + indent, e.Bounds.Y, e.Bounds.Width - indent, e.Bounds.Height));
			f.Dispose();
			e.DrawFocusRectangle();
		}

		/// <summary>
		/// Support function to enable or disable buttons depending on the selected ECU option
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UpdateButtonStates(object sender, EventArgs e)
		{
			ML2Mini.ComboBoxItem cb = (ML2Mini.ComboBoxItem)((ComboBox)sender).SelectedItem;

			if (cb != null && cb.Selectable)
			{
				this.B_SaveFile.Enabled = true;
				// The item converts to an int that is read as the ECU type.
				ECUHelper helper = CreateEcuHelper((ECUHelper.ECUType)(int)cb);
				if (helper != null)
				{
					// All three buttons are cleared, and then only those for the functions this
					// helper reports are enabled. The cancel button stands for Utilities. If no
					// helper is created, the buttons keep their previous states.
					this.flashButton.Enabled = false;
					this.saveButton.Enabled = false;
					this.cancelButton.Enabled = false;

					ECUHelper.ECUFunctions[] functions = helper.ECUFunctionSupport();
					for (int i = 0; i < functions.Length; i++)
					{
						ECUHelper.ECUFunctions nFunction = functions[i];
						switch (nFunction)
						{
							case ECUHelper.ECUFunctions.Read:
								this.saveButton.Enabled = true;
								break;
							case ECUHelper.ECUFunctions.Write:
								this.flashButton.Enabled = true;
								break;
							case ECUHelper.ECUFunctions.Utilities:
								this.cancelButton.Enabled = true;
								break;
							default:
								continue;
						}
					}
				}
			}
			else
			{
				this.B_SaveFile.Enabled = false;
				this.flashButton.Enabled = false;
				this.saveButton.Enabled = false;
				this.cancelButton.Enabled = false;
			}

			// This runs for every selection, including non-selectable items. A list closed
			// with no row chosen has nothing to show or save.
			if (cb == null)
				return;
			NavigateToItem(cb);
			ApplySelectedIndex(cb);
		}

		/// <summary>
		/// Function to reset the selection of the sender on the UI thread
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void InvokeOnUiThread(object sender, EventArgs e)
		{
			ComboBoxSelector selector = new ComboBoxSelector();
			selector.sender = sender;
			// Invoke blocks until the reset has run on the UI thread. Before the window has a
			// handle (the saved row restored by the constructor) the reset runs here.
			if (this.IsHandleCreated)
				this.Invoke(new Action(selector.ResetSelection));
			else
				selector.ResetSelection();
		}

		/// <summary>
		/// Function to connect or disconnect the selected ECU with the Enter and Escape keys
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void HandleKeyPress(object sender, KeyPressEventArgs e)
		{
			if (this.ecuComboBox.SelectedItem == null)
			{
				return;
			}

			char key = e.KeyChar;
			// Enter ('\r') initialises the ECU first if there is no connection. Escape (27) resets
			// an existing connection first. Both then click the connect button.
			if (key == '\r')
			{
				if (!carApi.ConnectionAvailable)
				{
					InitializeEcu((ECUHelper.ECUType)(int)(ML2Mini.ComboBoxItem)this.ecuComboBox.SelectedItem);
				}
				this.B_SaveFile.PerformClick();
			}
			else if (key == (char)27)
			{
				if (carApi.ConnectionAvailable)
				{
					ResetConnection();
				}
				this.B_SaveFile.PerformClick();
			}
		}
		#endregion
	}
}
