/*
 * Holds the agent's fixed file paths and startup-script tag names, and writes the error, activity
 * and done files and an XML capture log of Entry elements. Construction deletes the error and done
 * files left by an earlier run. InitializeOsSpecifics opens the three IE registry keys that the
 * setters use, so it must succeed first. The page checks read what IeDriver shows, and
 * GenerateDownloadDateRange builds the date strings that IeDriver matches in table cells.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
using System.Globalization;
using Microsoft.Win32;

namespace WebEcs
{
	/// <summary>
	/// The agent's files, logs and registry settings, and the checks of what Internet Explorer shows.
	/// </summary>
	public class WebEcsBase
	{
		public const string WEB_ECS_STARTUP_SCRIPT	= "c:\\norrimex\\ecs\\WebEcsStartup.xml";
		public const string WEB_ECS_ERROR_FILE		= "c:\\norrimex\\ecs\\WebEcsError.txt";
		private const string WEB_ECS_DONE_FILE		= "c:\\norrimex\\ecs\\WebEcsDone.txt";
		private const string WEB_ECS_ACTIVITY_FILE	= "c:\\norrimex\\ecs\\WebEcsActivity.txt";
		private const string WEB_ECS_CAPTURE_FILE	= "c:\\norrimex\\ecs\\WebEcsCapture.xml";

		public const string LOGIN_NAME_XML_TAG		= "LoginName";
		public const string PASSWORD_XML_TAG		= "Password";
		public const string NEW_PASSWORD_XML_TAG	= "NewPassword";
		public const string RUN_MODE_XML_TAG		= "RunMode";
		public const string TRANSMIT_MODE_XML_TAG	= "TransmitMode";
		public const string FILE_DOWNLOAD_TYPE_TAG	= "FileDownloadType";
		public const string DOWNLOAD_FROM_XML_TAG	= "DownloadFrom";
		public const string DOWNLOAD_THRU_XML_TAG	= "DownloadThru";

		public XmlTextWriter XmlCaptureWriter;
		private RegistryKey rkIeMain;
		private RegistryKey rkZoneMapDomains;
		private RegistryKey rkIeNewWindows;
		/// <summary>
		/// Static, so activity lines from every instance and thread are appended one at a time.
		/// </summary>
		private static object oActivityLock = new object();

		public WebEcsBase()
		{
			File.Delete(WEB_ECS_ERROR_FILE);
			File.Delete(WEB_ECS_DONE_FILE);
		}

		public void WriteActivityFile(string sMessage)
		{
			lock (oActivityLock)
			{
				File.AppendAllText(WEB_ECS_ACTIVITY_FILE, DateTime.Now + " " + sMessage + Environment.NewLine);
			}
		}

		/// <summary>
		/// iType 1 starts a new capture log with this entry, 0 adds an entry, 2 adds it and closes the log.
		/// </summary>
		public void WriteCaptureFile(string sMessage, int iType)
		{
			// An iType 1 call must come first, because until then XmlCaptureWriter is null and the
			// lock below throws.
			if (iType == 1)
			{
				XmlCaptureWriter = new XmlTextWriter(new FileStream(WEB_ECS_CAPTURE_FILE, FileMode.Create,
					FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
				XmlCaptureWriter.WriteStartElement("WebEcsCapture");
			}
			// This is the same lock WriteCaptureEntry takes, so entries written through IeDriver
			// with the same writer don't interleave with these.
			lock (XmlCaptureWriter)
			{
				WriteCaptureEntry(XmlCaptureWriter, sMessage);
				if (iType == 2)
				{
					// Ending the root element before closing keeps the file well-formed, and
					// WriteCaptureEntry drops any later entries.
					XmlCaptureWriter.WriteEndElement();
					XmlCaptureWriter.Close();
				}
			}
		}

		public static void WriteCaptureEntry(XmlTextWriter xtwWriter, string sMessage)
		{
			lock (xtwWriter)
			{
				// Background threads may still log after the run closed the log.
				if (xtwWriter.WriteState == WriteState.Closed)
				{
					return;
				}
				// Each message becomes an Entry element with a Time attribute. WriteString escapes
				// markup, and Flush puts the entry on disk at once for readers that share the
				// file.
				xtwWriter.WriteStartElement("Entry");
				xtwWriter.WriteAttributeString("Time", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
				xtwWriter.WriteString(sMessage);
				xtwWriter.WriteEndElement();
				xtwWriter.Flush();
			}
		}

		public void WriteErrorFile(string sMessage)
		{
			File.AppendAllText(WEB_ECS_ERROR_FILE, sMessage + Environment.NewLine);
			WriteActivityFile(sMessage);
			WriteCaptureFile(sMessage, 0);
		}

		public void WriteExceptionError(string sMessage, Exception e)
		{
			WriteErrorFile(sMessage + e.Message);
		}

		public void WriteDoneFile()
		{
			// The done file's existence marks the end of a run; the constructor removed any old
			// one.
			File.WriteAllText(WEB_ECS_DONE_FILE, DateTime.Now.ToString());
		}

		public bool InitializeOsSpecifics()
		{
			WriteCaptureFile("Operating system: " + Environment.OSVersion, 0);
			try
			{
				rkIeMain = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Main");
				rkZoneMapDomains = Registry.CurrentUser.CreateSubKey(
					"Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains");
				rkIeNewWindows = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\New Windows");
				return true;
			}
			catch (Exception e)
			{
				WriteExceptionError("Cannot open the Internet Explorer registry keys: ", e);
				return false;
			}
		}

		public void SetDownloadDirectoryInRegistry(string sDir)
		{
			rkIeMain.SetValue("Default Download Directory", sDir);
		}

		/// <summary>
		/// Creates the key Domains\&lt;domain&gt;\&lt;host&gt; with the value https, so only the
		/// https pages of that host are put in the zone.
		/// </summary>
		public void SetWebsiteAsTrustedSiteInRegistry(string sHost, string sDomain)
		{
			// 2 is the Trusted sites zone.
			rkZoneMapDomains.CreateSubKey(sDomain + "\\" + sHost).SetValue("https", 2, RegistryValueKind.DWord);
		}

		public void DisableIePopupBlocker()
		{
			rkIeNewWindows.SetValue("PopupMgr", "no");
		}

		public void CheckIfAndMakeIeVisible(IeDriver ieDriver)
		{
			if (!ieDriver.ie.Visible)
			{
				WriteCaptureFile("Making Internet Explorer visible", 0);
				ieDriver.ie.Visible = true;
			}
		}

		public void CheckForIe7SecurityCertificateError(IeDriver ieDriver)
		{
			if (ieDriver.GetLocationUrl().StartsWith("res://ieframe.dll/invalidcert.htm"))
			{
				WriteCaptureFile("IE security certificate error at " + ieDriver.GetLocationUrl(), 0);
				ieDriver.NavigateToUrl(ieDriver.ie.Document.GetElementbyId("overridelink").GetAttributeValue("href", ""), true);
			}
		}

		public bool CheckForUrlNotRetrievedError(IeDriver ieDriver, string sUrl)
		{
			// Only the page title is checked. It returns true after writing the error, so the
			// caller can stop.
			if (ieDriver.GetLocationName() == "This page cannot be displayed")
			{
				WriteErrorFile("Cannot access " + sUrl);
				return true;
			}
			return false;
		}

		public void EmptyFolderOfAllFiles(string sFolder)
		{
			foreach (string sFile in Directory.GetFiles(sFolder))
			{
				File.Delete(sFile);
			}
		}

		/// <summary>
		/// Adds each day from sFrom through sThru (MM/dd/yyyy) in the site's date format; format 0 is
		/// MM/dd/yyyy. A date that can't be read throws.
		/// </summary>
		public void GenerateDownloadDateRange(string sFrom, string sThru, ArrayList alDates, int iDateFormat)
		{
			DateTime dtThru = DateTime.ParseExact(sThru, "MM/dd/yyyy", CultureInfo.InvariantCulture);
			// Both ends count: equal from and thru give one date, from after thru gives none, and
			// an unreadable sThru throws before any date is added.
			for (DateTime dtDay = DateTime.ParseExact(sFrom, "MM/dd/yyyy", CultureInfo.InvariantCulture);
				dtDay <= dtThru; dtDay = dtDay.AddDays(1))
			{
				alDates.Add(dtDay.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
			}
		}
	}
}
