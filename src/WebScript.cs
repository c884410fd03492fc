/*
 * Holds the site settings the agent uses: the download folder, page URLs, the host and domain used
 * for trusted-site registry entries, and expected page texts. Each public field starts with a
 * built-in default. InitializeWebScript reads the script XML file, if present, and
 * ProcessXmlElement replaces each field whose tag appears in it. Callers must run
 * InitializeWebScript before reading the fields, as the main agent does right after construction,
 * or they see only the defaults.
 */
using System.IO;
using System.Xml;
 
namespace WebEcs
{
	public class WebScript
	{
		/// <summary>
		/// Fixed location of the script file; no setting can change it.
		/// </summary>
		private const string RALRORIO_SCRIPT_FILE	= "c:\\norrimex\\ecs\\Ralrorio\\EcsRalrorioScript.ccs";
		/// <summary>
		/// Tag names looked up in the script file; each tag maps to one public field.
		/// </summary>
		private const string SCRIPT_VERSION			= "ScriptVersion";
		private const string DOWNLOAD_DIRECTORY			= "DownloadDirectory";
		private const string RALRORIO_FILE_TRANSFER_URL		= "FileTransferUrl";
		private const string RALRORIO_HOME_URL			= "RalrorioHomeUrl";
		private const string RALRORIO_WEB_MAILBOX_URL		= "RalrorioWebMailBoxUrl";
		private const string RALRORIO_DOMAIN				= "RalrorioDomain";
		private const string RALRORIO_HOST				= "RalrorioHost";
		private const string LOGIN_ID_ERROR_MESSAGE			= "LoginIdErrorMessage";
		private const string PASSWORD_ERROR_MESSAGE			= "PasswordErrorMessage";
		private const string INVALID_LOGIN_MESSAGE			= "InvalidLoginMessage";
		private const string GET_REMIT_FILE_PAGE_TITLE		= "GetRemitFilePageTitle";
		private const string RALRORIO_SAVE_FILE_URL			= "RalrorioSaveFileUrl";
		private const string RALRORIO_DELETE_FILE_URL		= "RalrorioDeleteFileUrl";

		public string sVersion							= "0";
		/// <summary>
		/// Must end with a separator, because file names are appended to it directly.
		/// </summary>
		public string sDownloadDirectory				= "c:\\norrimex\\ecs\\Ralrorio\\Download\\";
		public string sRalrorioHomeUrl					= "http://www.healthplan.example/";
		public string sRalrorioFileTransferUrl			=
				"https://sft.healthplan.example/WebMailBox/DownloadFiles.asp"; 
		public string sRalrorioWebMailBoxUrl				=
				"https://sft.healthplan.example/WebMailBox/";

		public string sRalrorioWebMailBoxTitle			=
				"Health Plan - Support Information";
		public string sRalrorioGetRemitFileUrl			=
				"https://sft.healthplan.example/WebMailBox/DownloadFiles.asp";

		public string sRalrorioDomain					= "healthplan.example";
		public string sRalrorioHost					= "sft";
		public string sLoginIdErrorMessage				= "Please enter your User ID.";
		public string sPasswordErrorMessage				= "Please enter your Password.";
		public string sInvalidLoginMessage				= "Your User ID and/or Password was not correct. Please try again.";
		public string sGetRemitFilePageTitle			= "Health Plan - Download Files";
		/// <summary>
		/// The download and delete URLs end with a query parameter, so a file name can be appended
		/// directly.
		/// </summary>
		public string sRalrorioSaveFileUrl 				= "https://sft.healthplan.example/WebMailBox/SaveFile.asp?filename=";
		public string sRalrorioDeleteFileUrl 			= "https://sft.healthplan.example/WebMailBox/deletefile.asp?deleteFile=";

		/// <summary>
		/// Reads the whole file once; a tag that appears twice leaves its later value in the field.
		/// </summary>
		public void InitializeWebScript()
		{
			// With no script file the defaults above stay in use.
			if (File.Exists(RALRORIO_SCRIPT_FILE))
			{
				XmlTextReader xtrReader = new XmlTextReader(RALRORIO_SCRIPT_FILE);
				// A null resolver stops the reader from fetching external entities or DTDs.
				xtrReader.XmlResolver = null;
				// The first Read skips the first node before the loop starts.
				xtrReader.Read();

				while  (xtrReader.Read()) 
				{
					if (xtrReader.IsStartElement())  
					{
						ProcessXmlElement(xtrReader);
					}
				}
				xtrReader.Close();
			}
		}

		/// <summary>
		/// Tags are compared by name and read as element text; unknown tags are ignored, and the
		/// remit-file URL is not among the tags handled, so it keeps its default.
		/// </summary>
		public void ProcessXmlElement(XmlTextReader xtrReader)
		{
			// Each check is a separate if, so after one tag is read the later checks test the
			// reader's new position, normally that element's closing tag, whose name matches none
			// of them.
			if (xtrReader.Name == SCRIPT_VERSION)
			{
				xtrReader.Read();
				sVersion = xtrReader.ReadString();
			}
			if (xtrReader.Name == DOWNLOAD_DIRECTORY)
			{
				xtrReader.Read();
				sDownloadDirectory = xtrReader.ReadString();
			}
			if (xtrReader.Name == RALRORIO_FILE_TRANSFER_URL)
			{
				xtrReader.Read();
				sRalrorioFileTransferUrl = xtrReader.ReadString();
			}
			if (xtrReader.Name == RALRORIO_HOME_URL)
			{
				xtrReader.Read();
				sRalrorioHomeUrl = xtrReader.ReadString();
			}
			if (xtrReader.Name == RALRORIO_WEB_MAILBOX_URL)
			{
				xtrReader.Read();
				sRalrorioWebMailBoxUrl = xtrReader.ReadString();
			}
			if (xtrReader.Name == RALRORIO_DOMAIN)
			{
				xtrReader.Read();
				sRalrorioDomain = xtrReader.ReadString();
			}
			if (xtrReader.Name == RALRORIO_HOST)
			{
				xtrReader.Read();
				sRalrorioHost = xtrReader.ReadString();
			}
			if (xtrReader.Name == LOGIN_ID_ERROR_MESSAGE)
			{
				xtrReader.Read();
				sLoginIdErrorMessage = xtrReader.ReadString();
			}
			if (xtrReader.Name == PASSWORD_ERROR_MESSAGE)
			{
				xtrReader.Read();
				sPasswordErrorMessage = xtrReader.ReadString();
			}
			if (xtrReader.Name == INVALID_LOGIN_MESSAGE)
			{
				xtrReader.Read();
				sInvalidLoginMessage = xtrReader.ReadString();
			}
			if (xtrReader.Name == GET_REMIT_FILE_PAGE_TITLE)
			{
				xtrReader.Read();
				sGetRemitFilePageTitle = xtrReader.ReadString();
			}
			if (xtrReader.Name == RALRORIO_SAVE_FILE_URL)
			{
				xtrReader.Read();
				sRalrorioSaveFileUrl = xtrReader.ReadString();
			}
			if (xtrReader.Name == RALRORIO_DELETE_FILE_URL)
			{
				xtrReader.Read();
				sRalrorioDeleteFileUrl = xtrReader.ReadString();
			}
		}
	}
}
