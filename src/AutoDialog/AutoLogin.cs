/*
 * A background thread started by the constructor answers the first "Connect to" dialog with the
 * stored user id and password. A second such dialog after that means the site refused them, so it
 * is cancelled, an error is written and the thread ends. Once the answered dialog is gone and IE
 * is idle, bLoginSuccess is set. Callers call WaitForLogin, then LoginSuccess.
 */
using System;
using System.Threading;
using SHDocVw;
using WebEcs;

namespace AutoDialog
{
	/// <summary>
	/// Answers IE's sign-in dialog with the user id and password on a thread of its own.
	/// </summary>
	public class AutoLogin
	{
		private WebEcsBase webEcsBase;
		private IeDriver ieDriver;
		private string sUserId;
		private string sPassword;
		/// <summary>
		/// Volatile because the polling thread writes it while other threads read it.
		/// </summary>
		private volatile bool bLoginSuccess = false;
		private Thread thread;

		public AutoLogin(WebEcsBase webEcsBase, IeDriver ieDriver, string sUserId, string sPassword)
		{
			this.webEcsBase = webEcsBase;
			this.ieDriver = ieDriver;
			this.sUserId = sUserId;
			this.sPassword = sPassword;
			thread = new Thread(AnswerLoginDialog) { IsBackground = true };
			thread.Start();
		}

		private void AnswerLoginDialog()
		{
			try
			{
				IeDialog dialogAnswered = null;
				while (true)
				{
					IeDialog dialog = ieDriver.ie.Dialog;
					if (dialog != null && dialog != dialogAnswered && dialog.Title.StartsWith("Connect to"))
					{
						// The dialog came back: the site refused the user id and password.
						if (dialogAnswered != null)
						{
							webEcsBase.WriteErrorFile("Login failed: the site did not accept the user id and password");
							dialog.Close(false);
							return;
						}
						webEcsBase.WriteCaptureFile("Answering IE dialog '" + dialog.Title + "'", 0);
						dialog.UserName = sUserId;
						dialog.Password = sPassword;
						dialog.Close(true);
						dialogAnswered = dialog;
					}
					else if (dialogAnswered != null && dialog == null && !ieDriver.ie.Busy)
					{
						bLoginSuccess = true;
						return;
					}
					Thread.Sleep(200);
				}
			}
			catch (Exception e) when (!(e is ThreadAbortException))
			{
				webEcsBase.WriteExceptionError("Auto login failed: ", e);
			}
		}

		public void WaitForLogin(int iSeconds)
		{
			// Join can time out while the thread still runs, which leaves LoginSuccess false; 30
			// seconds waits 30000 ms.
			thread.Join(iSeconds * 1000);
		}

		public bool LoginSuccess()
		{
			return bLoginSuccess;
		}
	}
}
