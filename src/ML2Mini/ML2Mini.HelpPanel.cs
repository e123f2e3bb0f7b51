/*
 * Switches the form between a small compact size and a larger size that shows an embedded browser
 * page for the selected combo box item. It also remembers that item's ID in user settings and
 * restores it, and shows the stopwatch's elapsed time in the status label.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		private void ToggleLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// A visible browser means the next click collapses the form, and a hidden one means it
			// expands.
			ApplyCompactLayout(!browser.Visible);
		}

		private void ApplyCompactLayout(bool bVisible)
		{
			int ySize;
			if (bVisible == true)
			{
				browser.Visible = true;
				Rectangle screenArea = SystemInformation.WorkingArea;
				ySize = screenArea.Height - 50;
				// The height is capped at 800: a 1050-pixel working area gives 1000, which becomes
				// 800, while 700 gives 650.
				this.Size = new Size(700, ySize > 800 ? 800 : ySize);
				ComboBoxItem cbItem = (ComboBoxItem)ecuComboBox.SelectedItem;
				// The browser must already be visible here, because NavigateToItem returns early
				// when it is hidden.
				if (cbItem != null)
					NavigateToItem(cbItem);
				BuildReport();
				downloadLink.Text = StringTable.LocalizedStrings.GetString(15480);
				return;
			}

			browser.Visible = false;
			Size = new Size(300, 165);
			downloadLink.Text = StringTable.LocalizedStrings.GetString(15518);
		}

		private void NavigateToItem(ComboBoxItem cbItem)
		{
			string url;
			if (browser.Visible == false)
				return;
			// The URL joins a fixed prefix, the lowercased culture name plus a suffix, and the
			// item's text.
			url = string.Concat(StringTable.LocalizedStrings.GetString(15542), (CultureInfo.CurrentUICulture.Name + StringTable.LocalizedStrings.GetString(15574)).ToLower(), cbItem.ToString());
			if (browser.Url == null || browser.Url.ToString() != url)
			{
				browser.Navigate(url);
				// Pumps messages until the page finishes loading, so the document is ready
				// afterwards.
				while (WebBrowserReadyState.Complete != browser.ReadyState)
					Application.DoEvents();
			}
		}

		private void SetElementValue(string value)
		{
			HtmlElement element;
			if (browser.Document == null)
				return;
			element = browser.Document.GetElementById(StringTable.LocalizedStrings.GetString(15672));
			if (element == null)
				return;
			element.InnerText = value;
		}

		private void ApplySelectedIndex(object sender)
		{
			// The sender must be a ComboBoxItem, or the cast throws.
			Properties.Settings.Default.SelectedEcu = ((ComboBoxItem)sender).ID;
			Properties.Settings.Default.Save();
		}

		private void PopulateItems()
		{
			int ID;
			ID = Properties.Settings.Default.SelectedEcu;
			foreach (object addon in ecuComboBox.Items)
			{
				// The first item with a matching ID is selected; with no match the selection stays
				// as it is.
				if (((ComboBoxItem)addon).ID == ID)
				{
					ecuComboBox.SelectedItem = addon;
					break;
				}
			}
		}

		private void UpdateUptimeLabel(object sender, EventArgs e)
		{
			TimeSpan ts = stopwatch.Elapsed;
			// TimeSpan.Hours is only the hours part, so 25 hours shows as 1.
			statusLabel.Text = string.Format(StringTable.LocalizedStrings.GetString(15686), ts.Hours, ts.Minutes, ts.Seconds);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}
	}
}
