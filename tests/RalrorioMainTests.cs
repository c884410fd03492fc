using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace WebEcs.Tests
{
	/// <summary>
	/// Each test runs the agent as the program does, in a work folder of its own, against the site stand-in.
	/// </summary>
	public class RalrorioMainTests
	{
		private const string ECS = "c:\\norrimex\\ecs\\";
		private const string SITE = "https://localhost:18443/WebMailBox/";
		private string sWork;
		private string sMailbox;

		// Writes the two scripts and the mailbox, starts the site stand-in when bSite, and runs the agent.
		private void RunAgent(string sStartup, bool bSite = true)
		{
			sWork = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			sMailbox = Directory.CreateDirectory(Path.Combine(sWork, "mailbox")).FullName;
			foreach (string sFile in new[] { "a.835", "b.835", "c.997", "d.pdf" })
			{
				File.WriteAllText(Path.Combine(sMailbox, sFile), "remit " + sFile);
			}
			// e.835 holds the text "File does not exist"; the first test expects it to stay in the
			// mailbox and not reach Download.
			File.WriteAllText(Path.Combine(sMailbox, "e.835"), "File does not exist");
			// Only a.835 gets a fixed last-write time, inside the range that
			// DownloadsOnlyTheFilesDatedWithinTheRange asks for; the other files keep the time
			// they were written.
			File.SetLastWriteTime(Path.Combine(sMailbox, "a.835"), new DateTime(2026, 1, 15));
			File.WriteAllText(Path.Combine(sWork, ECS + "Ralrorio\\EcsRalrorioScript.ccs"), "<Script><RalrorioWebMailBoxUrl>"
				+ SITE + "</RalrorioWebMailBoxUrl><FileTransferUrl>" + SITE + "DownloadFiles.asp</FileTransferUrl><RalrorioSaveFileUrl>"
				+ SITE + "SaveFile.asp?filename=</RalrorioSaveFileUrl><RalrorioDeleteFileUrl>" + SITE
				+ "deletefile.asp?deleteFile=</RalrorioDeleteFileUrl><RalrorioHomeUrl>http://localhost:18080/</RalrorioHomeUrl>"
				+ "<DownloadDirectory>Download/</DownloadDirectory></Script>");
			if (sStartup != null)
			{
				File.WriteAllText(Path.Combine(sWork, ECS + "WebEcsStartup.xml"),
					"<WebEcsStartup><LoginName>provider1</LoginName>" + sStartup + "</WebEcsStartup>");
			}
			Process site = null;
			if (bSite)
			{
				site = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
					"../../../../stubs/healthplan_site.py") + "\" \"" + sMailbox + "\" provider1 secret 18443 18080")
					{ UseShellExecute = false, RedirectStandardOutput = true });
				site.StandardOutput.ReadLine();
			}
			string sStartFolder = Directory.GetCurrentDirectory();
			// Relative paths such as Download/ now resolve under sWork. The finally block restores
			// the folder and kills the site even when the agent throws.
			Directory.SetCurrentDirectory(sWork);
			try
			{
				new RalrorioMain();
			}
			finally
			{
				Directory.SetCurrentDirectory(sStartFolder);
				site?.Kill();
			}
		}

		private string Read(string sFile)
		{
			string sPath = Path.Combine(sWork, ECS + sFile);
			if (!File.Exists(sPath))
			{
				return null;
			}
			// FileShare.ReadWrite lets this read a file the agent may still hold open for writing.
			using (StreamReader sr = new StreamReader(new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				return sr.ReadToEnd();
			}
		}

		private string[] Names(string sFolder)
		{
			// Sorted by name so the asserts can compare with fixed arrays.
			return Directory.GetFiles(Path.Combine(sWork, sFolder)).Select(Path.GetFileName).OrderBy(s => s).ToArray();
		}

		[Fact]
		public void DownloadsRemittanceFilesAndDeletesThemAndThePdfsFromTheSite()
		{
			RunAgent("<Password>secret</Password><TransmitMode>4</TransmitMode>");
			// With TransmitMode 4, a.835 and b.835 are downloaded and leave the mailbox along with
			// d.pdf, while c.997 and e.835 stay. The startup script is gone afterwards.
			Assert.Equal(new[] { "a.835", "b.835" }, Names("Download"));
			Assert.Equal("remit b.835", File.ReadAllText(Path.Combine(sWork, "Download/b.835")));
			Assert.Equal(new[] { "c.997", "e.835" }, Names("mailbox"));
			Assert.NotNull(Read("WebEcsDone.txt"));
			Assert.EndsWith("Ralrorio Web Agent Finished Successfully</Entry></WebEcsCapture>", Read("WebEcsCapture.xml"));
			Assert.Null(Read("WebEcsStartup.xml"));
			Assert.Equal("Download/", Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Main")
				.GetValue("Default Download Directory"));
		}

		[Fact]
		public void DownloadsOnlyTheFilesDatedWithinTheRange()
		{
			RunAgent("<Password>secret</Password><TransmitMode>4</TransmitMode>"
				+ "<DownloadFrom>01/01/2026</DownloadFrom><DownloadThru>01/31/2026</DownloadThru>");
			Assert.Equal(new[] { "a.835" }, Names("Download"));
		}

		[Fact]
		public void WrongPasswordFailsTheLogin()
		{
			RunAgent("<Password>wrong</Password><TransmitMode>4</TransmitMode>");
			// A wrong password downloads nothing, but the run still ends with the done file
			// written.
			Assert.Contains("Login Failed", Read("WebEcsCapture.xml"));
			Assert.Contains("Did NOT Finish Successfully", Read("WebEcsCapture.xml"));
			Assert.Empty(Names("Download"));
			Assert.NotNull(Read("WebEcsDone.txt"));
		}

		[Fact]
		public void OtherTransmitModeOnlyCapturesTheTransferPage()
		{
			RunAgent("<Password>secret</Password><TransmitMode>1</TransmitMode>");
			// TransmitMode 1 downloads nothing, yet the capture log must still name the SaveFile
			// link for a.835.
			Assert.Empty(Names("Download"));
			Assert.Contains("SaveFile.asp?filename=a.835", Read("WebEcsCapture.xml"));
		}

		[Fact]
		public void NoStartupScriptStopsBeforeTheDoneFile()
		{
			RunAgent(null, false);
			Assert.Contains("Agent startup script not found", Read("WebEcsCapture.xml"));
			// Without a startup script no done file is written, unlike WrongPasswordFailsTheLogin.
			Assert.Null(Read("WebEcsDone.txt"));
		}

		[Fact]
		public void DownloadFromThatIsNoDateIsAnError()
		{
			RunAgent("<Password>secret</Password><TransmitMode>4</TransmitMode>"
				+ "<DownloadFrom>someday</DownloadFrom><DownloadThru>01/31/2026</DownloadThru>");
			// An unreadable DownloadFrom must produce the error file and an unsuccessful finish.
			Assert.NotNull(Read("WebEcsError.txt"));
			Assert.Contains("Did NOT Finish Successfully", Read("WebEcsCapture.xml"));
		}

		[Fact]
		public void SiteNotRunningFailsTheLogin()
		{
			RunAgent("<Password>secret</Password><TransmitMode>4</TransmitMode>", false);
			Assert.Contains("Login Failed", Read("WebEcsCapture.xml"));
			// With no site running the login fails and the error file names the site URL.
			Assert.Contains(SITE, Read("WebEcsError.txt"));
		}
	}
}
