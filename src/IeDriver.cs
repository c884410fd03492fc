/*
 * Wraps the InternetExplorer object for navigation, link lookup and downloads. NavigateToUrl can
 * wait up to a minute for IE to go idle, and ClickLink navigates only when the current page has a
 * matching link. The file-name methods append to the caller's list the text of each anchor that
 * ends in "." plus a given extension; GetFileNamesByTableAndRange looks only within rows that hold
 * a listed date. InitializeCaptureLog must be called before any method that logs.
 */
using System;
using System.Net;
using System.Xml;
using System.Threading;
using System.Collections;
using HtmlAgilityPack;
using SHDocVw;

namespace WebEcs
{
	/// <summary>
	/// Drives Internet Explorer: navigation, the links of the page, and file downloads.
	/// </summary>
	public class IeDriver
	{
		public InternetExplorer ie = new InternetExplorer();
		private XmlTextWriter xtwCaptureWriter;

		public void InitializeCaptureLog(XmlTextWriter xtwWriter)
		{
			xtwCaptureWriter = xtwWriter;
		}

		private void WriteCaptureFile(string sMessage)
		{
			WebEcsBase.WriteCaptureEntry(xtwCaptureWriter, sMessage);
		}

		public void NavigateToUrl(string sUrl)
		{
			NavigateToUrl(sUrl, false);
		}

		public void NavigateToUrl(string sUrl, bool bWait)
		{
			WriteCaptureFile("IE navigating to " + sUrl);
			ie.Navigate(sUrl);
			// After a minute the wait only logs and returns, so the page may still be loading.
			DateTime dtGiveUp = DateTime.Now.AddMinutes(1);
			while (bWait && ie.Busy)
			{
				if (DateTime.Now > dtGiveUp)
				{
					WriteCaptureFile("IE still busy after a minute loading " + sUrl);
					return;
				}
				Thread.Sleep(100);
			}
		}

		public string GetLocationUrl()
		{
			return ie.LocationURL;
		}

		public string GetLocationName()
		{
			return ie.LocationName;
		}

		public string GetHtmlContentFromDocument()
		{
			return ie.Document.DocumentNode.OuterHtml;
		}

		public void GetFileNamesByAnchor(ArrayList alNames, ArrayList alFileTypes)
		{
			AddFileNames(ie.Document.DocumentNode, alNames, alFileTypes);
		}

		/// <summary>
		/// Only table rows that hold one of the dates in a cell of their own.
		/// </summary>
		public void GetFileNamesByTableAndRange(ArrayList alNames, ArrayList alFileTypes, ArrayList alDates)
		{
			foreach (HtmlNode row in ie.Document.DocumentNode.Descendants("tr"))
			{
				foreach (HtmlNode cell in row.Elements("td"))
				{
					// Cell text is compared exactly, so the dates must have the page's format, as
					// GenerateDownloadDateRange produces them.
					if (alDates.Contains(cell.InnerText.Trim()))
					{
						AddFileNames(row, alNames, alFileTypes);
						break;
					}
				}
			}
		}

		public void GetPdfFileNamesByAnchor(ArrayList alNames)
		{
			AddFileNames(ie.Document.DocumentNode, alNames, new ArrayList { "pdf" });
		}

		private void AddFileNames(HtmlNode node, ArrayList alNames, ArrayList alFileTypes)
		{
			foreach (HtmlNode link in node.Descendants("a"))
			{
				foreach (string sType in alFileTypes)
				{
					// Matching uses the link text, not the href, and is case-sensitive: with types
					// 835 and pdf, "a.835" is added but "A.PDF" is not. The break keeps a link
					// from being added twice.
					if (link.InnerText.EndsWith("." + sType))
					{
						alNames.Add(link.InnerText);
						break;
					}
				}
			}
		}

		public bool ClickLink(string sUrl, bool bWait)
		{
			foreach (HtmlNode link in ie.Document.DocumentNode.Descendants("a"))
			{
				string sHref = link.GetAttributeValue("href", "");
				// Relative hrefs resolve against the current page, so href "SaveFile.asp" on a
				// page in .../WebMailBox/ equals .../WebMailBox/SaveFile.asp.
				if (new Uri(new Uri(ie.LocationURL), sHref).AbsoluteUri == new Uri(sUrl).AbsoluteUri)
				{
					WriteCaptureFile("Clicking link " + sUrl);
					NavigateToUrl(sUrl, bWait);
					return true;
				}
			}
			WriteCaptureFile("No link to " + sUrl + " on " + ie.LocationURL);
			return false;
		}

		public void DownloadFile(string sUrl, string sSaveAs, string sUserId, string sPassword)
		{
			// The download runs outside IE with its own credentials, and any failure is only
			// logged, not rethrown.
			try
			{
				WebClient webClient = new WebClient();
				webClient.Credentials = new NetworkCredential(sUserId, sPassword);
				webClient.DownloadFile(sUrl, sSaveAs);
				WriteCaptureFile("Downloaded " + sUrl + " to " + sSaveAs);
			}
			catch (Exception e)
			{
				WriteCaptureFile("Cannot download " + sUrl + ": " + e.Message);
			}
		}

		public void Quit()
		{
			ie.Quit();
		}
	}
}
