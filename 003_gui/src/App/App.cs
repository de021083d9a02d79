using System;
using System.Windows;

namespace BribeRo
{
	// The GUI's start (missing from the first commit): grows with the 003 issue.
	public partial class App : Application
	{
		[STAThread]
		public static void Main(string[] args)
		{
		}
	}
}
