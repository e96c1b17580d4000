/*
 * Reads a POS configuration XML and finds the Device whose LogicalName Name equals the second
 * argument. It then picks the type in the service assembly whose ServiceObject attribute Name
 * matches the parent element's Name. The type is created as a LineDisplayBase and given its
 * hardware path and properties from the XML. It is then opened, claimed and enabled, shows the
 * third argument and prints its internal health check. The exit code is 2 for wrong arguments and
 * 1 when no device or type matches.
 */
using System;
using System.Linq;
using System.Xml;
using Microsoft.PointOfService;
using Microsoft.PointOfService.BaseServiceObjects;

namespace valmerex.opos.tm.example
{
    /// <summary>
    /// The host's part, in short: finds a device by its logical name in the POS configuration file
    /// that SetupPOS writes, creates its service object, and shows a text on it.
    /// Usage: PL200FExample CONFIG.xml LOGICALNAME TEXT
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: PL200FExample CONFIG.xml LOGICALNAME TEXT");
                return 2;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(args[0]);
            XmlElement device = (XmlElement)doc.SelectNodes("/PointOfServiceConfig/ServiceObject/Device").Cast<XmlNode>()
                .FirstOrDefault(d => d.SelectSingleNode("LogicalName").Attributes["Name"].Value == args[1]);
            if (device == null)
            {
                Console.Error.WriteLine("No device named " + args[1] + " in " + args[0]);
                return 1;
            }
            // The service object name sits on the Device's parent element, not on the Device
            // itself.
            string name = device.ParentNode.Attributes["Name"].Value;
            Type type = typeof(valmerex.opos.tm.service.PL200F).Assembly.GetTypes().FirstOrDefault(t =>
                t.GetCustomAttributes(typeof(ServiceObjectAttribute), false).Cast<ServiceObjectAttribute>().Any(a => a.Name == name));
            if (type == null)
            {
                Console.Error.WriteLine("No service object named " + name);
                return 1;
            }
            LineDisplayBase display = (LineDisplayBase)Activator.CreateInstance(type);
            display.DevicePath = device.GetAttribute("HardwarePath");
            // Each Property element's Name and Value are applied before Open.
            foreach (XmlElement property in device.SelectNodes("Property"))
            {
                display.SetConfigurationProperty(property.GetAttribute("Name"), property.GetAttribute("Value"));
            }
            // Output needs the device opened, claimed within 1000 ms and enabled, in that order,
            // before DisplayText.
            display.Open();
            display.Claim(1000);
            display.DeviceEnabled = true;
            display.DisplayText(args[2], DisplayTextMode.Normal);
            Console.WriteLine("CheckHealth: " + display.CheckHealth(HealthCheckLevel.Internal));
            return 0;
        }
    }
}
