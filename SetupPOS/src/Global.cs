using System;
using System.IO;
using System.IO.Ports;

namespace SetupPOS
{
	/// <summary>
	/// The state that FormMain, ImportantProperties and ConnectionAndSettings share: the
	/// configuration file, the UI state, the device being viewed or added, and the choice lists
	/// with the index chosen in each.
	/// </summary>
	public static class Global
	{
		// The POS for .NET configuration file, beside the program.
		public static string strConfigurationXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PointOfServiceConfig.xml");

		// "Add", "View" or "Done"
		public static string strUIState = null;

		public static string strLogicalName = "";
		public static string strDevDesc = "";
		public static string strManufacturer = "valmerex";

		// In the order of the switch in FormMain.treeView1_AfterSelect.
		public static string[] strAryDevCategory = new string[] { "PosPrinter", "LineDisplay", "CashDrawer", "Micr", "CheckScanner", "ElectronicJournal" };
		// The service objects this product ships, by their [ServiceObject] name.
		public static string[] strAryDevName_LineDisplay = new string[] { "PL-200F" };
		public static string[] strAryPortName = SerialPort.GetPortNames();
		public static string[] strAryBaudRate = new string[] { "9600", "19200" };
		public static string[] strAryDataBits = new string[] { "8", "7" };
		public static string[] strAryStopBits = new string[] { "One", "Two" };
		public static string[] strAryParity = new string[] { "None", "Even", "Odd" };
		public static string[] strAryFlowControl = new string[] { "None", "XOnXOff", "RequestToSend" };

		public static int iDevCategory = 0;
		public static int iDevName = 0;
		public static int iPortName = 0;
		public static int iBaudRate = 0;
		public static int iDataBits = 0;
		public static int iStopBits = 0;
		public static int iParity = 0;
		public static int iFlowControl = 0;

		/// <summary>
		/// Clears the device for a new one: empty names, the first choice of each list (LineDisplay
		/// for the category, the one this product ships), and the ports present now.
		/// </summary>
		public static void Global_init()
		{
			strLogicalName = "";
			strDevDesc = "";
			strAryPortName = SerialPort.GetPortNames();
			iDevCategory = 1;
			iDevName = 0;
			iPortName = 0;
			iBaudRate = 0;
			iDataBits = 0;
			iStopBits = 0;
			iParity = 0;
			iFlowControl = 0;
		}
	}
}
