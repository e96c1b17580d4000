using System;
using System.Windows.Forms;

namespace VFD
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new VFD());
		}
	}
}
