// The host program's part: one window whose button opens the remote assistance.
using System;
using System.Windows.Forms;
using RemoteAssistance;

class Program : Form
{
	Program()
	{
		Text = "Host";
		Button button = new Button() { Text = "Pomoc zdalna", Dock = DockStyle.Fill };
		button.Click += (s, e) => { if(RemoteAssistanceForm.ConfirmDlg(this)) new RemoteAssistanceForm().ShowDialog(this); };
		Controls.Add(button);
	}

	[STAThread]
	static void Main()
	{
		Application.Run(new Program());
	}
}
