/*
 * Builds a dialog that shows the maintenance notice fetched from the update servers, with an OK
 * button that closes it.
 */
namespace org.fentetix.cmcf.aum.bootstrap.maintenance
{
	using System.Drawing;
	using System.Text;
	using System.Windows.Forms;

	using org.fentetix.cmcf.aum.utilities;

	/// <summary>
	/// Shows the update server's maintenance notice.
	/// </summary>
	public class MaintenanceForm : Form
	{
		/// <param name="maintenancePage">Path of the notice on the update servers</param>
		public MaintenanceForm(string maintenancePage)
		{
			Text = "Down for Maintenance";
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(480, 260);
			TextBox notice = new TextBox();
			notice.SetBounds(12, 12, 456, 200);
			notice.Multiline = true;
			notice.ReadOnly = true;
			notice.ScrollBars = ScrollBars.Vertical;
			// The notice is downloaded and decoded as UTF-8 inside the constructor, so a failed
			// download throws from new and no form is made.
			notice.Lines = Encoding.UTF8.GetString(MultiIPUtil.download(maintenancePage)).Split('\n');
			Button okButton = new Button();
			okButton.SetBounds(393, 223, 75, 25);
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			AcceptButton = okButton;
			Controls.AddRange(new Control[] { okButton, notice });
		}
	}
}
