/*
 * Keeps a list of saved device entries, each a name and COM port, as XML in a config file under
 * the user's roaming application data folder. The constructor makes sure the folder exists and
 * starts an empty list. Load replaces the list from the file and Store overwrites the file with
 * the current list; each returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace VallaDex
{
	public class KDCBLESettings
	{
		public string DeviceName { get; set; }
		public string ComPort { get; set; }
		
		public KDCBLESettings()
		{
			
		}
	}
	
	public class AppData
	{
		/// <summary>
		/// This is the only public read-write member, so it is the only state written to or read
		/// from the file.
		/// </summary>
		public List<KDCBLESettings> kdcBLESettingsList { get; set; }
		
		string AppDataFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ElnoTra\\VallaDex\\VallaDex.config";
		
		public AppData()
		{
			CheckAppDataPath();
			
			InitAppData();
		}
		
		private void CheckAppDataPath()
		{
			try
			{
				if (string.IsNullOrEmpty(AppDataFilePath))
				{
					AppDataFilePath = System.AppDomain.CurrentDomain.BaseDirectory + "\\VallaDex.config";
				}

				Directory.CreateDirectory(Path.GetDirectoryName(AppDataFilePath));
			}
			catch (Exception ex)
			{

			}
		}
		
		private void InitAppData()
		{
			try
			{
				// 저장된 디바이스 리스트 초기화
				kdcBLESettingsList = new List<KDCBLESettings>();
			}
			catch (Exception ex)
			{

			}
		}
		
		public bool Load()
		{
			bool res = false;
			FileStream fileStream = null;
			try
			{
				FileInfo finfo = new FileInfo(AppDataFilePath);

				if (finfo.Exists)
				{
					fileStream = finfo.OpenRead();
					XmlSerializer serializer = new XmlSerializer(typeof(AppData));
					// DTDs are refused and no resolver is set, so the file cannot pull in external
					// content while it is being read.
					XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
					AppData appData = (AppData)serializer.Deserialize(XmlReader.Create(fileStream, readerSettings));

					kdcBLESettingsList = appData.kdcBLESettingsList;

					res = true;
				}
			}
			catch (Exception ex)
			{

			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Dispose();
					fileStream = null;
				}
			}

			return res;
		}

		public bool Store()
		{
			bool res = false;
			StreamWriter sw = null;
			try
			{
				// The false argument truncates any existing file rather than appending to it.
				sw = new StreamWriter(AppDataFilePath, false);

				XmlSerializer serializer = new XmlSerializer(typeof(AppData));
				serializer.Serialize(sw, this);

				res = true;
			}
			catch (Exception ex)
			{
				
			}
			finally
			{
				if (sw != null)
				{
					sw.Dispose();
					sw = null;
				}
			}

			return res;
		}
	}
}
