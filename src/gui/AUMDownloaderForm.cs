namespace org.fentetix.cmcf.aum.gui
{
	using System;
	using System.Drawing;
	using System.Threading;
	using System.Windows.Forms;

	/// <summary>
	/// Shows the update's status line and progress, with a button that cancels the update.  Runs on
	/// its own thread; its public methods may be called from any thread, also before its window
	/// exists, and carry their work over to the form's thread.
	/// </summary>
	public class AUMDownloaderForm : Form
	{
		private readonly Label myStatusLabel = new Label();
		private readonly ProgressBar myProgressBar = new ProgressBar();
		private readonly Button myCancelButton = new Button();
		private readonly ManualResetEvent myWindowCreated = new ManualResetEvent(false);
		private IAUMInterface myManager = null;

		public AUMDownloaderForm()
		{
			Text = "Application Update";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(400, 100);
			myStatusLabel.SetBounds(12, 12, 376, 20);
			myProgressBar.SetBounds(12, 38, 376, 20);
			myCancelButton.SetBounds(313, 68, 75, 25);
			myCancelButton.Text = "Cancel";
			myCancelButton.Click += new EventHandler(cancelClicked);
			Controls.AddRange(new Control[] { myStatusLabel, myProgressBar, myCancelButton });
		}

		/// <summary>
		/// Shows the manager's messages and progress until it is unregistered; the cancel button
		/// cancels its update.
		/// </summary>
		public void registerManager(IAUMInterface manager, bool isClone)
		{
			myManager = manager;
			manager.UpdateMessage += showStatus;
			manager.UpdateProgress += showProgress;
			onFormThread(delegate { Text = isClone ? "Application Update (new launcher)" : "Application Update"; });
		}

		public void unregisterManager(IAUMInterface manager)
		{
			manager.UpdateMessage -= showStatus;
			manager.UpdateProgress -= showProgress;
			myManager = null;
		}

		public void showStatus(string message)
		{
			onFormThread(delegate { myStatusLabel.Text = message; });
		}

		public void showProgress(int percent)
		{
			onFormThread(delegate { myProgressBar.Value = percent; });
		}

		/// <summary>
		/// Lets the given process take the foreground.  Windows Forms can only bring this process's
		/// own window forward, so the form is activated.
		/// </summary>
		public void letProcessSetForeground(int processId)
		{
			onFormThread(delegate { Activate(); });
		}

		public void DisableCancelButton()
		{
			onFormThread(delegate { myCancelButton.Enabled = false; });
		}

		public void OnUpdateSetTopmost()
		{
			onFormThread(delegate { TopMost = true; });
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			myWindowCreated.Set();
		}

		/// <summary>
		/// Waits until the form's window exists, so that its thread can be reached through Invoke.
		/// </summary>
		public void waitForWindow()
		{
			myWindowCreated.WaitOne();
		}

		/// <summary>
		/// Queues the action on the form's thread once the window exists; dropped once it is closed.
		/// </summary>
		private void onFormThread(MethodInvoker action)
		{
			waitForWindow();
			if( IsHandleCreated )
			{
				BeginInvoke(action);
			}
		}

		private void cancelClicked(object sender, EventArgs e)
		{
			IAUMInterface manager = myManager;
			if( manager != null )
			{
				myStatusLabel.Text = "Cancelling...";
				manager.cancelUpdate();
			}
		}
	}
}
