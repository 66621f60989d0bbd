/*
 * Shows a small progress window that puts a remote-assistance executable in the temp folder,
 * starts it, and then closes. The client is picked when the form is built: the default one, or the
 * alternate one if Control is held. On load a BackgroundWorker compares any cached copy with the
 * server's Content-Length. A match launches the copy at once; otherwise an async download starts,
 * and its completion handler does the launch. Worker and download callbacks reach the controls
 * only through InvokeEx.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;

namespace RemoteAssistance
{
	class RASClient
	{
		public string url { get; private set; }
		/// <summary>
		/// The path is fixed per displayName, so a client reuses one cached file across runs, which
		/// lets DoWork skip a download when the sizes match.
		/// </summary>
		public string localFileName { get { return Path.Combine(Path.GetTempPath(), displayName + ".exe"); } }
		public string displayName { get; private set; }
		public RASClient(string url, string displayName)
		{
			this.url = url;
			this.displayName = displayName;
		}
	}

	public class RemoteAssistanceForm : Form
	{
		/// <summary>
		/// The RAS_URL environment variable overrides the built-in base address; both client URLs
		/// are built from it once, at type initialization.
		/// </summary>
		private static string RASUrl = Environment.GetEnvironmentVariable("RAS_URL") ?? "https://support.example";
		private static RASClient Anydesk	= new RASClient( RASUrl + "/pomoc", "Anydesk");
		private static RASClient Anyplace	= new RASClient( RASUrl + "/pub/AnyplaceQuickSupport.exe", "AnyplaceControl");

		
		/// <summary>
		/// Uses the same Control-key rule as the constructor, so the name shown matches the client
		/// the form will fetch if the key state is unchanged when the form is created. Returns true
		/// only for Yes.
		/// </summary>
		public static bool ConfirmDlg(IWin32Window parent)
		{
			RASClient client = Anydesk;
			if(ModifierKeys.HasFlag(Keys.Control))
			{
				client = Anyplace;
			}
			return MessageBox.Show(parent, "Zostanie uruchomiony program " + client.displayName + ", który pozwoli na jednorazowe połączenie z Twoim pulpitem. Czy chcesz kontynuować?", "Potwierdzenie", 
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}

		private RASClient client;
		private long remoteSize;

		public RemoteAssistanceForm()
		{
			InitializeComponent();
			client = Anydesk;
			// The key state is read once here; pressing or releasing Control later does not switch
			// the client.
			if(ModifierKeys.HasFlag(Keys.Control))
			{
				client = Anyplace;
			}
		}
		
		/// <summary>
		/// The marquee spins until the first progress report with a known total switches the bar to
		/// continuous.
		/// </summary>
		private void  RemoteAssistanceForm_Load(object sender, EventArgs ea)
		{
			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += bwRunAssistance_DoWork;
			bw.RunWorkerCompleted += bwRunAssistance_RunWorkerCompleted;
			bw.RunWorkerAsync();
			
			//marquee
			progressBar1.Style = ProgressBarStyle.Marquee;
			progressBar1.MarqueeAnimationSpeed = 30;
		}
		
		/// <summary>
		/// Only exceptions thrown inside DoWork arrive here. On success the form stays open,
		/// because the download or launch path closes it later.
		/// </summary>
		private void bwRunAssistance_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs ea)
		{
			if(ea.Error != null)
			{
				MessageBox.Show(this, ea.Error.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Close();
			}
		}
		
		private void bwRunAssistance_DoWork(object sender, DoWorkEventArgs ea)
		{
			remoteSize = 0;
			bool download = true;
			if(File.Exists(client.localFileName))
			{
				//sprawdzenie, czy plik jest w takim rozmiarze jak zdalny
				try
				{
					// Any failure in the HEAD request or the file read is swallowed, leaving
					// download true so the file is fetched again.
					remoteSize = GetRemoteFileSize(client.url);
					FileInfo fi = new FileInfo(client.localFileName);
					if(fi.Length == remoteSize)
					{
						download = false;
					}
				}
				catch {}
			}

			if(download)
			{
				try
				{
					using (var wc = new WebClient())
					{
						wc.DownloadProgressChanged += wc_DownloadProgressChanged;
						wc.DownloadFileCompleted += wc_DownloadFileCompleted;
						// The download keeps running after DoWork returns, so its completion
						// handler decides what happens next. Only errors raised before it starts
						// are wrapped below and reach RunWorkerCompleted.
						wc.DownloadFileAsync(new Uri(client.url), client.localFileName);
					}
				}
				catch(Exception e)
				{
					throw new Exception("Błąd pobierania pliku: " + e.Message, e);
				}
			}
			else
			{
				//run
				RunAndClose();
			}
		}

		/// <summary>
		/// Runs when the async download ends: an error is shown and the form closes on the UI
		/// thread; success goes straight to launching.
		/// </summary>
		private void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if(e.Error != null)
			{
				InvokeEx( () =>
				{
					MessageBox.Show(this, "Błąd pobierania pliku: " + e.Error.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
					Close();
				});
				return;
			}
			//run
			RunAndClose();
		}
		
		private void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			InvokeEx ( () =>
			{
				// When the server sends no length, the total is not positive and the marquee keeps
				// running. With a total of 2,000,000, Maximum becomes 2,000,000 and Value follows
				// BytesReceived.
				if(e.TotalBytesToReceive > 0)
				{
					if(progressBar1.Maximum != e.TotalBytesToReceive || progressBar1.Style != ProgressBarStyle.Continuous)
					{
						progressBar1.Maximum = (int)e.TotalBytesToReceive;
						progressBar1.Style = ProgressBarStyle.Continuous;
					}
					progressBar1.Value = (int)e.BytesReceived;
				}	
			});	
		}

		/// <summary>
		/// Even when the launch fails, the error is shown first and the form still closes.
		/// </summary>
		private void RunAndClose()
		{
			//marquee
			InvokeEx ( () =>
			{
				progressBar1.MarqueeAnimationSpeed = 30;
				progressBar1.Style = ProgressBarStyle.Marquee;
				label1.Text = "Uruchamianie...";
			});
			
			//uruchomienie
			try
			{
				Process p = new Process();
				p.StartInfo = new ProcessStartInfo()
				{
					FileName = client.localFileName,
				};
				p.Start();
			}
			catch(Exception e)
			{
				InvokeEx( () =>
				{
					MessageBox.Show(this, "Błąd uruchamiania procesu: " + e.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
				});
			}
		
			// zamykamy okienko
			InvokeEx(() =>
			{
				Close();
			});
		}
		
		/// <summary>
		/// Marshals to the UI thread when the handle exists. Without a handle, the action runs
		/// directly only on the owning thread; otherwise it is dropped.
		/// </summary>
		private void InvokeEx(Action action)
		{
			if(this.IsHandleCreated)
			{
				if(this.InvokeRequired)
				{
					this.Invoke(action);
				}
				else
				{
					action.Invoke();
				}
			}
			else if(!this.IsHandleCreated && !this.InvokeRequired)
			{
					action.Invoke();
			}
		}

		private long GetRemoteFileSize(string url)
		{
			WebRequest req = WebRequest.Create(url);
			req.Method = "HEAD";
			req.Timeout = 5000;
			using (WebResponse resp = req.GetResponse())
			{
				// If the header is missing, Convert.ToInt64(null) gives 0, so a non-empty cached
				// file never matches and is downloaded again.
				return Convert.ToInt64(resp.Headers.Get("Content-Length"));
			}
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label label1;
		private System.ComponentModel.IContainer components;
		
		private void InitializeComponent()
		{
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(12, 41);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(434, 23);
			this.progressBar1.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 14);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(434, 24);
			this.label1.TabIndex = 1;
			this.label1.Text = "Pobieranie...";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// RemoteAssistanceForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(458, 107);
			this.Controls.Add(label1);
			this.Controls.Add(this.progressBar1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "RemoteAssistanceForm";
			this.ShowInTaskbar = false;
			this.Text = "Pomoc zdalna";
			this.Load += new EventHandler(RemoteAssistanceForm_Load);
			this.ResumeLayout(false);
		}
	}
}
