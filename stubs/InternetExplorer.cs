// Stand-in for Internet Explorer's automation object, which can't run here: it loads pages with
// HttpWebRequest, parses them with HtmlAgilityPack and opens the dialogs and error pages IE shows.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Collections;
using HtmlAgilityPack;

namespace SHDocVw
{
	public class IeDialog
	{
		public string Title, Text, UserName = "", Password = "";
		private bool bOk;
		private ManualResetEvent mreClosed = new ManualResetEvent(false);

		public void Close(bool bOk)
		{
			this.bOk = bOk;
			mreClosed.Set();
		}

		public bool WaitForClose()
		{
			mreClosed.WaitOne();
			return bOk;
		}
	}

	public class InternetExplorer
	{
		private const string INVALID_CERT_PAGE = "res://ieframe.dll/invalidcert.htm#";
		private const string PAGE = "<html><head><title>{0}</title></head><body>{1}</body></html>";
		// Certificates accepted from IE's certificate error page hold for every request of the process.
		private static ArrayList alAcceptedCerts = new ArrayList();
		private static string sRefusedCert;

		public bool Visible;
		public volatile bool Busy;
		public string LocationURL = "about:blank";
		public HtmlDocument Document = new HtmlDocument();
		public volatile IeDialog Dialog;
		private NetworkCredential ncCredential;

		static InternetExplorer()
		{
			// This callback is process-wide, so in this stub it also decides certificates for
			// WebClient downloads; Internet Explorer's own object doesn't change .NET certificate
			// checks.
			ServicePointManager.ServerCertificateValidationCallback = (o, cert, chain, errors) =>
			{
				if (errors == SslPolicyErrors.None || alAcceptedCerts.Contains(cert.GetCertHashString()))
				{
					return true;
				}
				sRefusedCert = cert.GetCertHashString();
				return false;
			};
		}

		public string LocationName
		{
			get
			{
				HtmlNode title = Document.DocumentNode.SelectSingleNode("//title");
				return title == null ? "" : title.InnerText;
			}
		}

		public void Navigate(string sUrl)
		{
			Busy = true;
			new Thread(() => Load(sUrl)) { IsBackground = true }.Start();
		}

		public void Quit()
		{
			// Quit only hides the window in this stub, while Internet Explorer's Quit closes the
			// browser.
			Visible = false;
		}

		// Waits for the dialog to be closed; null when it was cancelled.
		private IeDialog Ask(string sTitle, string sText)
		{
			IeDialog dialog = new IeDialog { Title = sTitle, Text = sText };
			Dialog = dialog;
			bool bOk = dialog.WaitForClose();
			Dialog = null;
			return bOk ? dialog : null;
		}

		private void Show(string sUrl, string sHtml)
		{
			HtmlDocument document = new HtmlDocument();
			document.LoadHtml(sHtml);
			Document = document;
			LocationURL = sUrl;
		}

		private void Show(WebResponse response)
		{
			using (StreamReader sr = new StreamReader(response.GetResponseStream()))
			{
				Show(response.ResponseUri.AbsoluteUri, sr.ReadToEnd());
			}
		}

		private void Load(string sUrl)
		{
			try
			{
				if (LocationURL.StartsWith("https:") && sUrl.StartsWith("http:") && Ask("Security Alert",
					"You are about to be redirected to a connection that is not secure. Do you want to continue?") == null)
				{
					return;
				}
				if (LocationURL == INVALID_CERT_PAGE + sUrl)
				{
					alAcceptedCerts.Add(sRefusedCert);
				}
				while (true)
				{
					sRefusedCert = null;
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUrl);
					request.Credentials = ncCredential;
					try
					{
						using (WebResponse response = request.GetResponse())
						{
							Show(response);
						}
						return;
					}
					catch (WebException e)
					{
						HttpWebResponse response = e.Response as HttpWebResponse;
						if (response == null && sRefusedCert != null)
						{
							Show(INVALID_CERT_PAGE + sUrl, string.Format(PAGE, "Certificate Error: Navigation Blocked",
								"<a id=\"overridelink\" href=\"" + sUrl + "\">Continue to this website (not recommended).</a>"));
							return;
						}
						if (response == null)
						{
							Show("res://ieframe.dll/dnserror.htm#" + sUrl, string.Format(PAGE, "This page cannot be displayed", ""));
							return;
						}
						if (response.StatusCode != HttpStatusCode.Unauthorized)
						{
							Show(response);
							return;
						}
						IeDialog dialog = Ask("Connect to " + request.RequestUri.Host, "");
						if (dialog == null)
						{
							return;
						}
						ncCredential = new NetworkCredential(dialog.UserName, dialog.Password);
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				Busy = false;
			}
		}
	}
}
