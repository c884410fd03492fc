/*
 * A background thread started by the constructor checks the console for ESC every 200 ms. On ESC
 * it logs the abort as an error, quits IE, writes the done file and exits with code 1.
 */
using System;
using System.Threading;
using WebEcs;

namespace AutoDialog
{
	/// <summary>
	/// Ends the agent when the user presses ESC in its console.
	/// </summary>
	public class CheckForUserAbort
	{
		private WebEcsBase webEcsBase;
		private IeDriver ieDriver;

		public CheckForUserAbort(WebEcsBase webEcsBase, IeDriver ieDriver)
		{
			this.webEcsBase = webEcsBase;
			this.ieDriver = ieDriver;
			new Thread(WatchForEscape) { IsBackground = true }.Start();
		}

		private void WatchForEscape()
		{
			try
			{
				// Console.KeyAvailable throws when input is redirected, so with redirected input
				// the watch never starts.
				while (!Console.IsInputRedirected)
				{
					if (Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.Escape)
					{
						webEcsBase.WriteErrorFile("Agent aborted by the user");
						ieDriver.Quit();
						webEcsBase.WriteDoneFile();
						Environment.Exit(1);
					}
					Thread.Sleep(200);
				}
			}
			catch (Exception e)
			{
				webEcsBase.WriteCaptureFile("Watching for the ESC key failed: " + e.Message, 0);
			}
		}
	}
}
