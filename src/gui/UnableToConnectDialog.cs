/*
 * Builds a fixed-size error dialog and shows it modally on whichever thread owns the given window.
 * Its details box sits below the visible area until More Info enlarges the window.
 */
namespace org.fentetix.cmcf.aum.gui
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Tells the user that the update server can't be reached, with the details behind a button.
	/// </summary>
	public class UnableToConnectDialog : Form
	{
		private readonly Label myInfoLabel = new Label();
		private readonly TextBox myMoreInfoBox = new TextBox();

		public UnableToConnectDialog()
		{
			Text = "Unable to Connect";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(420, 110);
			myInfoLabel.SetBounds(12, 12, 396, 50);
			// The box starts at y 110, exactly the initial client height, so it stays hidden. At
			// height 300 it shows in full, since 110 + 180 = 290.
			myMoreInfoBox.SetBounds(12, 110, 396, 180);
			myMoreInfoBox.Multiline = true;
			myMoreInfoBox.ReadOnly = true;
			myMoreInfoBox.ScrollBars = ScrollBars.Both;
			Button moreInfoButton = new Button();
			moreInfoButton.SetBounds(252, 72, 75, 25);
			moreInfoButton.Text = "More Info";
			moreInfoButton.Click += delegate { ClientSize = new Size(420, 300); };
			Button okButton = new Button();
			okButton.SetBounds(333, 72, 75, 25);
			okButton.Text = "OK";
			// Clicking OK, or pressing Enter through AcceptButton, closes the modal dialog with
			// DialogResult.OK.
			okButton.DialogResult = DialogResult.OK;
			AcceptButton = okButton;
			Controls.AddRange(new Control[] { myInfoLabel, myMoreInfoBox, moreInfoButton, okButton });
		}

		public string InfoText
		{
			get { return myInfoLabel.Text; }
			set { myInfoLabel.Text = value; }
		}

		public string MoreInfoText
		{
			get { return myMoreInfoBox.Text; }
			set { myMoreInfoBox.Text = value; }
		}

		/// <summary>
		/// Shows the dialog modally on the owner's thread, which may be another than the caller's.
		/// </summary>
		public new DialogResult ShowDialog(IWin32Window owner)
		{
			Control ownerControl = owner as Control;
			if( (ownerControl != null) && ownerControl.InvokeRequired )
			{
				// Invoke blocks the caller until the dialog closes on the owner's thread, then
				// hands back its result. This method hides Form.ShowDialog rather than overriding
				// it, so calls through a Form reference skip it.
				return (DialogResult)ownerControl.Invoke(new Func<DialogResult>(delegate { return base.ShowDialog(owner); }));
			}
			return base.ShowDialog(owner);
		}
	}
}
