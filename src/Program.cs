/*
 * Starts the Windows Forms message loop on a ProjectForm and resolves resource file paths against
 * the application's base directory rather than the working directory.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace Transform
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new ProjectForm());
		}

		public static string GetResourcePath(string resource)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, resource);
		}
	}
}
