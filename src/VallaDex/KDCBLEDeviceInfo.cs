/*
 * Holds one device's name, pairing state, COM port and service object, all settable after a
 * parameterless construction.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Windows;
using System.Xml.Serialization;

namespace VallaDex
{
	public class KDCBLEDeviceInfo
	{
		public string DeviceName { get; set; }
		public bool Paired { get; set; }
		public string ComPort { get; set; }
		public KTBLEVSPService ktBLEVSPService { get; set; }
		
		public KDCBLEDeviceInfo()
		{
			
		}
	}
}
