/*
 * Exercises RemoteAssistanceForm end to end: each test runs the form in its own message loop and
 * then checks the file left at Local and the lines written to Log. Press is armed before a dialog
 * opens, so modal boxes get answered and their text captured. Served is downloaded once from the
 * test server and is the reference for size and content. These tests share these temp files, so
 * they must run one after another.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RemoteAssistance;
using Xunit;

// Windows Forms under Mono crashes when two UI tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Run by the README's test command: under Xvfb, through stubs/server.sh (RAS_URL), with a temp folder of the run's own.
public class RemoteAssistanceFormTests
{
	static readonly string Local = Path.Combine(Path.GetTempPath(), "Anydesk.exe");
	static readonly string Log = Path.Combine(Path.GetTempPath(), "remote-client.log");
	static readonly byte[] Served = new WebClient().DownloadData(Environment.GetEnvironmentVariable("RAS_URL") + "/pomoc");

	// Presses the button of the first message box (a Form under Mono) that shows it; the result gives that box's text.
	static Func<string> Press(string button)
	{
		string message = null;
		// A Windows Forms timer ticks on the UI thread, so it still fires while a modal message
		// box blocks that thread.
		var timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (s, e) =>
		{
			foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
				foreach (Button b in box.Controls.OfType<Button>().Where(b => b.Text == button))
				{
					// Stopping first keeps later boxes in the same run from being pressed by this
					// handler.
					timer.Stop();
					message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
					b.PerformClick();
				}
		};
		timer.Start();
		// The result stays null if no matching box ever appeared.
		return () => message;
	}

	static void Run(RemoteAssistanceForm form = null)
	{
		// Clearing Log makes AssertStarted see only what this run wrote.
		File.Delete(Log);
		Application.Run(form ?? new RemoteAssistanceForm());
	}

	static void AssertStarted()
	{
		// The started program runs as a separate process, so this waits up to 100 × 100 ms = 10
		// seconds for Log to appear.
		for (int i = 0; i < 100 && !File.Exists(Log); i++)
			Thread.Sleep(100);
		// Exactly one line equal to Local means one start, from the downloaded path.
		Assert.Equal(new[] { Local }, File.ReadAllLines(Log));
	}

	[Fact]
	public void ConfirmDlgIsTrueOnYesOnly()
	{
		Press("Yes");
		Assert.True(RemoteAssistanceForm.ConfirmDlg(null));
		Press("No");
		Assert.False(RemoteAssistanceForm.ConfirmDlg(null));
	}

	[Fact]
	public void DownloadsAndStartsTheProgram()
	{
		File.Delete(Local);
		Run();
		Assert.Equal(Served, File.ReadAllBytes(Local));
		AssertStarted();
	}

	[Fact]
	public void FailedDownloadIsNotStartedAndProgressWithoutTotalIsTaken()
	{
		File.Delete(Local);
		var form = new RemoteAssistanceForm();
		FieldInfo client = typeof(RemoteAssistanceForm).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance);
		// The replacement client points at a path the test expects to fail.
		client.SetValue(form, Activator.CreateInstance(client.FieldType, Environment.GetEnvironmentVariable("RAS_URL") + "/brak", "Anydesk"));
		Func<string> message = Press("OK");
		Run(form);
		Assert.StartsWith("Błąd pobierania pliku: ", message());
		Assert.False(File.Exists(Log));

		// WebClient reports -1 as the total when the server sends no Content-Length
		object progress = Activator.CreateInstance(typeof(DownloadProgressChangedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 0, null, 100L, -1L }, null);
		// The test passes only if the handler returns without throwing on a total of -1.
		typeof(RemoteAssistanceForm).GetMethod("wc_DownloadProgressChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new RemoteAssistanceForm(), new[] { null, progress });
	}

	[Fact]
	public void CopyOfTheServersSizeIsKeptAnotherIsReplaced()
	{
		File.WriteAllBytes(Local, Served);
		DateTime old = new DateTime(2020, 1, 1);
		File.SetLastWriteTimeUtc(Local, old);
		Run();
		// An unchanged write time shows that a file matching the served size was not downloaded
		// again.
		Assert.Equal(old, File.GetLastWriteTimeUtc(Local));
		AssertStarted();

		File.WriteAllBytes(Local, new byte[] { 1, 2, 3 });
		Run();
		Assert.Equal(Served, File.ReadAllBytes(Local));
	}

	[Fact]
	public void ProgramThatCannotStartGivesAnErrorAndCloses()
	{
		// All zeros at the served length gives a file the form keeps, yet one that cannot start.
		byte[] notAProgram = new byte[Served.Length];
		File.WriteAllBytes(Local, notAProgram);
		Func<string> message = Press("OK");
		Run();
		Assert.StartsWith("Błąd uruchamiania procesu: ", message());
		Assert.Equal(notAProgram, File.ReadAllBytes(Local));
	}
}
