/*
 * Runs a one-shot browser agent, and its constructor does all the work. It reads login and
 * download settings from a startup XML file and then deletes that file. It loads site settings
 * through WebScript and drives the browser driver to log in and open the transfer page. In
 * transmit mode "4" it also downloads remittance files. The popup, abort and login helpers are
 * created before NavigateToWebsite, and the login helper is then waited on. After the startup file
 * is read, the constructor ends by calling QuitWebAgent whether or not login and download succeed.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Threading;
using AutoDialog;

namespace WebEcs
{
	public class RalrorioMain : WebEcsBase
	{
		/// <summary>
		/// Created in the constructor after the startup file is read; every navigation, download
		/// and server-side delete goes through it.
		/// </summary>
		public IeDriver	ieDriver;
		public WebScript webScript;
		/// <summary>
		/// Counts only files that were saved and did not contain the error text; it is used only in
		/// the capture log message.
		/// </summary>
		private int iFilesDownloaded = 0;
				
		[STAThread]
		static void Main(string[] args)
		{
			// All work, including login and downloads, runs inside the constructor; the instance
			// is not kept.
			new RalrorioMain();
		}

		private string sUserId = "";
		private string sPassword = "";
		private string sNewPassword = "";
		private string sRunMode = "0";
		/// <summary>
		/// Only the value "4" selects remittance downloads; any other value logs in, opens the
		/// transfer page and logs out without downloading.
		/// </summary>
		private string sTransmitMode = "";
		/// <summary>
		/// The from and thru values must both be non-empty to select date-range lookup; if either
		/// is empty, file names are gathered from page links instead.
		/// </summary>
		private string sDownloadFrom = "";
		private string sDownloadThru = "";
		/// <summary>
		/// Always true here, so each downloaded file and each listed PDF file is deleted on the
		/// server after it is handled.
		/// </summary>
		private bool bDeleteFiles = true;
		/// <summary>
		/// Filled from repeated type tags in the startup file; when none are given, the constructor
		/// adds one default type: "835" for transmit mode "4", otherwise "997".
		/// </summary>
		private ArrayList alFileTypes = new ArrayList();
		
		public RalrorioMain()
		{
			bool bLoginSuccess	= false;

			WriteActivityFile("Ralrorio Web ECS Started");
			WriteCaptureFile("Ralrorio Web ECS Started", 1);

			WriteCaptureFile("Getting agent startup information from Norrimex", 0);
			// The startup file is read once and then deleted, so a later run stops at the else
			// branch unless a new file is written.
			if (File.Exists(WEB_ECS_STARTUP_SCRIPT))
			{
				GetStartupInformation();
				File.Delete(WEB_ECS_STARTUP_SCRIPT);
			}
			else
			{
				WriteCaptureFile("Agent startup script not found", 0);
				return;
			}

			if (alFileTypes.Count == 0)
			{
				if (sTransmitMode.Equals("4"))
				{
					alFileTypes.Add("835");
				}
				else
				{
					alFileTypes.Add("997");
				}
			}

			WriteCaptureFile("Initializing IE driver", 0);
			ieDriver = new IeDriver();
			ieDriver.InitializeCaptureLog(XmlCaptureWriter);

			WriteCaptureFile("Initializing Web Script", 0);
			// The site script's tags override the built-in defaults.
			webScript = new WebScript();
			webScript.InitializeWebScript();
			
			// Created if missing, because the download loop saves into it and the folder is
			// emptied before downloading.
			if (!Directory.Exists(webScript.sDownloadDirectory))
			{
				Directory.CreateDirectory(webScript.sDownloadDirectory);
			}

			// If the OS-specific setup fails, no browser work is done, but QuitWebAgent still
			// runs.
			if (InitializeOsSpecifics())
			{
				SetDownloadDirectoryInRegistry(webScript.sDownloadDirectory);
				SetWebsiteAsTrustedSiteInRegistry(webScript.sRalrorioHost, webScript.sRalrorioDomain);
				SetWebsiteAsTrustedSiteInRegistry(webScript.sRalrorioHost, webScript.sRalrorioDomain);
				
				CheckIfAndMakeIeVisible(ieDriver);
			    DisableIePopupBlocker();
				
				// auto answer any popup dialogs
				new AutoIePopUp(this, ieDriver);

				// look for a ESC-KEY by the user
				new CheckForUserAbort(this, ieDriver);

				// open a new thread to get login screen window for the auto dialog login
				AutoLogin autoLogin = new AutoLogin(this, ieDriver, sUserId, sPassword);
				
				NavigateToWebsite();
				// A page that failed to load is caught by the login checks below rather than by
				// NavigateToWebsite's return value.
				autoLogin.WaitForLogin(10);

				if (autoLogin.LoginSuccess())
				{
					WriteActivityFile("Login was successful");
					WriteCaptureFile("Login was successful", 0);
					bLoginSuccess = true;
				}
				else if(ieDriver.GetLocationUrl() == webScript.sRalrorioWebMailBoxUrl)
				{
					// Reaching the mailbox page without the dialog login also counts as success.
					WriteActivityFile("Login was successful (already logged in)");
					WriteCaptureFile("Login was successful(already logged in)", 0);
					bLoginSuccess = true;
				}
				else
				{
					WriteActivityFile("Login Failed");
					WriteCaptureFile("Login Failed", 0);
				}
				Thread.Sleep(2000);

				// A success from the login helper still requires the browser to be on the mailbox
				// page before moving on.
				if (bLoginSuccess == true && 
					ieDriver.GetLocationUrl() == webScript.sRalrorioWebMailBoxUrl)
				{
					if (NavigateToTransferPage())
					{
						if (sTransmitMode.Equals("4"))
						{
							// remittance download
							DownloadRemittanceFiles();
						}
						
						// Log out runs only when the transfer page opened, whatever the download
						// result.
						LogOutFromWebsite();
					}
				}
		
			}
			
			QuitWebAgent();
		}

		public void GetStartupInformation()
		{
			XmlTextReader xtrReader = new XmlTextReader(WEB_ECS_STARTUP_SCRIPT);
			// A null resolver stops the reader from fetching external entities or DTDs.
			xtrReader.XmlResolver = null;

			// The first Read consumes the first node, so the loop starts after it.
			xtrReader.Read();
			while  (xtrReader.Read()) 
			{
				// For each known tag, Read moves to the text node and ReadString returns its text;
				// unknown tags are passed over. A repeated tag overwrites a string field but adds
				// another entry to alFileTypes.
				if (xtrReader.IsStartElement())  
				{    
					if (xtrReader.Name == LOGIN_NAME_XML_TAG)
					{
						xtrReader.Read();
						sUserId = xtrReader.ReadString();
					}
					if (xtrReader.Name == PASSWORD_XML_TAG)
					{
						xtrReader.Read();
						sPassword = xtrReader.ReadString();
					}
					if (xtrReader.Name == NEW_PASSWORD_XML_TAG)
					{
						xtrReader.Read();
						sNewPassword = xtrReader.ReadString();
					}
					if (xtrReader.Name == RUN_MODE_XML_TAG)
					{
						xtrReader.Read();
						sRunMode = xtrReader.ReadString();
					}
					if (xtrReader.Name == TRANSMIT_MODE_XML_TAG)
					{
						xtrReader.Read();
						sTransmitMode = xtrReader.ReadString();
					}
					if (xtrReader.Name == FILE_DOWNLOAD_TYPE_TAG)
					{
						xtrReader.Read();
						alFileTypes.Add(xtrReader.ReadString());
					}
					if (xtrReader.Name == DOWNLOAD_FROM_XML_TAG)
					{
						xtrReader.Read();
						sDownloadFrom = xtrReader.ReadString();
					}
					if (xtrReader.Name == DOWNLOAD_THRU_XML_TAG)
					{
						xtrReader.Read();
						sDownloadThru = xtrReader.ReadString();
					}
				}
			}
			xtrReader.Close();
		}

		/// <summary>
		/// Returns false if the driver throws or the not-retrieved check finds an error page; a
		/// certificate warning is handled before that check.
		/// </summary>
		public bool NavigateToWebsite()
		{
			try
			{
				WriteActivityFile("Navigating to URL " + webScript.sRalrorioWebMailBoxUrl);
				WriteCaptureFile("Navigating to URL " + webScript.sRalrorioWebMailBoxUrl, 0);
				ieDriver.NavigateToUrl(webScript.sRalrorioWebMailBoxUrl, true);
				Thread.Sleep(1000);

				CheckForIe7SecurityCertificateError(ieDriver);

				// check for 'This page cannot be displayed' error
				if (CheckForUrlNotRetrievedError(ieDriver, webScript.sRalrorioWebMailBoxUrl))
				{
					return false;
				}
				else
				{
					Thread.Sleep(1000);

					return true;
				}
			}
			catch(Exception e)
			{
				WriteExceptionError("Cannot access '" +
					webScript.sRalrorioWebMailBoxUrl + "' ", e);

				return false;
			}
		}

		/// <summary>
		/// Returns false if the driver throws or the page is not retrieved; after a successful load
		/// the page HTML is written to the capture log.
		/// </summary>
		public bool NavigateToTransferPage()
		{
			try
			{
				WriteActivityFile("Navigating to URL " + webScript.sRalrorioFileTransferUrl);
				WriteCaptureFile("Navigating to URL " + webScript.sRalrorioFileTransferUrl, 0);
				ieDriver.NavigateToUrl(webScript.sRalrorioFileTransferUrl, true);
				Thread.Sleep(1000);

				// check for 'This page cannot be displayed' error
				if (CheckForUrlNotRetrievedError(ieDriver, webScript.sRalrorioFileTransferUrl))
				{
					return false;
				}
				else
				{
					Thread.Sleep(1000);
					
					string sHtmlContent = ieDriver.GetHtmlContentFromDocument();
					WriteCaptureFile(sHtmlContent, 0);
					
					return true;
				}
			}
			catch(Exception e)
			{
				WriteExceptionError("Cannot access '" +
					webScript.sRalrorioFileTransferUrl + "' ", e);

				return false;
			}
		}

		/// <summary>
		/// Empties the download folder and collects file names by date range or from links. It
		/// downloads each file to the folder, then deletes the PDF files listed on the page. Any
		/// exception stops the remaining work and returns false, but files already handled stay
		/// handled.
		/// </summary>
		public bool DownloadRemittanceFiles()
		{
			try
			{
				EmptyFolderOfAllFiles(webScript.sDownloadDirectory);

				ArrayList FileNames = new ArrayList();

				if (sDownloadFrom.Length > 0 && 
					sDownloadThru.Length > 0)
				{
					ArrayList alDates = new ArrayList();

					// The dates produced here, together with the file types, decide which names go
					// into FileNames.
					GenerateDownloadDateRange(sDownloadFrom, sDownloadThru, alDates, 0);

					ieDriver.GetFileNamesByTableAndRange(FileNames, alFileTypes, alDates);
					Thread.Sleep(1000);

				}
				else
				{
					ieDriver.GetFileNamesByAnchor(FileNames, alFileTypes);
					Thread.Sleep(1000);
				}
				
				WriteCaptureFile("Begin looping through remittance file links for downloading", 0);
				
				foreach (string sFilename in FileNames)
				{
					// Leading spaces are trimmed before the name check, but the log messages use
					// the untrimmed name.
					string sDownloadFilename =  sFilename.TrimStart(' ');
					// Names with path separators or other invalid characters are skipped, because
					// the name is appended to the local folder path and to the save and delete
					// URLs.
					if (!IsPlainFileName(sDownloadFilename))
					{
						WriteCaptureFile("Skipping remittance file with invalid name '" + sFilename + "'", 0);
						continue;
					}
					// The folder path is joined by plain concatenation, so it must end with a
					// separator: a folder "D\" with name "x.835" gives "D\x.835", but a folder "D"
					// would give "Dx.835".
					string saveAs = webScript.sDownloadDirectory + sDownloadFilename; 
					

					WriteActivityFile("Attempting to download remittance file '" + sFilename + "'");					
					WriteCaptureFile("Attempting to download remittance file '" + sFilename + "'", 0);

					// The user id and password are sent with the request; success is judged
					// afterwards by checking the saved file, not by a return value.
					ieDriver.DownloadFile(webScript.sRalrorioSaveFileUrl 
							+ sDownloadFilename, 
							saveAs, 
							sUserId, 
							sPassword);

					Thread.Sleep(1000);

					if(File.Exists(saveAs))
					{
						StreamReader sr = new StreamReader(saveAs);
						string sContent = sr.ReadToEnd();
						sr.Close();

						// The site can return an error page instead of the file; a saved file
						// containing "File does not exist" is removed and is neither counted nor
						// deleted on the server.
						if (sContent.IndexOf("File does not exist") == -1)
						{
							WriteActivityFile("Remittance file '" + sDownloadFilename 
								+ "' downloaded");					
							iFilesDownloaded++;
							WriteCaptureFile(iFilesDownloaded + 
								" Files have now been downloaded", 0);
							Thread.Sleep(2000);
							
							if (bDeleteFiles)
							{
								ieDriver.ClickLink(webScript.sRalrorioDeleteFileUrl
										+ sDownloadFilename, true);
							}
						}
						else
						{
							File.Delete(saveAs);
						}
					}
				}

				ArrayList PdfFileNames = new ArrayList();

				// PDF names come from the page links and are never downloaded; they are only
				// logged, and deleted when bDeleteFiles is set.
				ieDriver.GetPdfFileNamesByAnchor(PdfFileNames);
				Thread.Sleep(1000);

				foreach (string sFilename in PdfFileNames)
				{
					WriteActivityFile("Attempting to delete PDF file '" + sFilename + "'");					
					WriteCaptureFile("Attempting to delete PDF file '" + sFilename + "'", 0);
					if (bDeleteFiles)
					{
						ieDriver.ClickLink(webScript.sRalrorioDeleteFileUrl
									+ sFilename, true);
					}
					Thread.Sleep(1000);
				}
			}
			catch(Exception e)
			{
				WriteExceptionError("Cannot complete file download", e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Rejects empty names, "." and "..", and any name containing a character from
		/// Path.GetInvalidFileNameChars, such as a backslash on Windows; for example "remit.835"
		/// passes and "..\x" fails.
		/// </summary>
		private static bool IsPlainFileName(string sName)
		{
			return sName.Length > 0 &&
				sName != "." &&
				sName != ".." &&
				sName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;
		}

		/// <summary>
		/// Navigates to the home page to end the session and returns false only if the driver
		/// throws.
		/// </summary>
		public bool LogOutFromWebsite()
		{
			try
			{
				WriteActivityFile("Returning to Ralrorio Home website");
				ieDriver.NavigateToUrl(webScript.sRalrorioHomeUrl);
				Thread.Sleep(1000);

				return true;
			}
			catch(Exception e)
			{
				WriteExceptionError("Accessing " +
						webScript.sRalrorioHomeUrl + " to log out from website", e);

				return false;
			} 
		}

		/// <summary>
		/// An existing error file marks the run as unsuccessful in the final message; the done file
		/// is written either way.
		/// </summary>
		public void QuitWebAgent()
		{
			if (File.Exists(WEB_ECS_ERROR_FILE))
			{  
				WriteCaptureFile("Ralrorio Web Agent Did NOT Finish Successfully", 2);
			}
			else
			{ 
				WriteCaptureFile("Ralrorio Web Agent Finished Successfully", 2);
			}

			WriteDoneFile();
		}
	}
}
