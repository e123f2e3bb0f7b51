/*
 * Starts the desktop application by running the ML2Mini form on an STA thread.
 */
using System;
using System.Windows.Forms;
using ML2Mini;

namespace Launcher
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new ML2Mini.ML2Mini());
		}
	}
}
