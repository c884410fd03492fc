/*
 * Starts a background thread at construction that checks IE's dialog every 200 ms. It logs the
 * title and text of each new dialog whose title doesn't start with "Connect to", then closes it
 * with OK; sign-in dialogs are left to AutoLogin.
 */
using System;
using System.Threading;
using SHDocVw;
using WebEcs;

namespace AutoDialog
{
	/// <summary>
	/// Presses OK on every dialog IE opens but the sign-in dialog, for the rest of the run.
	/// </summary>
	public class AutoIePopUp
	{
		private WebEcsBase webEcsBase;
		private IeDriver ieDriver;

		public AutoIePopUp(WebEcsBase webEcsBase, IeDriver ieDriver)
		{
			this.webEcsBase = webEcsBase;
			this.ieDriver = ieDriver;
			new Thread(AnswerPopUps) { IsBackground = true }.Start();
		}

		private void AnswerPopUps()
		{
			try
			{
				IeDialog dialogAnswered = null;
				while (true)
				{
					IeDialog dialog = ieDriver.ie.Dialog;
					if (dialog != null && dialog != dialogAnswered && !dialog.Title.StartsWith("Connect to"))
					{
						webEcsBase.WriteCaptureFile("Answering IE dialog '" + dialog.Title + "': " + dialog.Text, 0);
						dialog.Close(true);
						// Remembering the answered dialog keeps a dialog that is still open from
						// being logged and closed again on the next check.
						dialogAnswered = dialog;
					}
					Thread.Sleep(200);
				}
			}
			catch (Exception e) when (!(e is ThreadAbortException))
			{
				webEcsBase.WriteExceptionError("Answering IE dialogs failed: ", e);
			}
		}
	}
}
