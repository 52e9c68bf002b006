/*
 * Collects files handed in from any thread into one static list and shows a single window where
 * the user picks documents, an identity, paper, envelope and attachment before the chosen files
 * are passed on for upload. addFile moves each call onto the UI thread. _addFile appends the file
 * and, while no window exists, restarts a 2-second timer, so a burst of files opens one window
 * after the last arrival. The window's checklist is rebuilt from the list on every ListChanged,
 * and check state is mirrored into QueuedFile.IsChecked so it survives those rebuilds.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace VelbeNo
{
	public class PreQueueForm : System.Windows.Forms.Form
	{
		static readonly System.Random random = new System.Random();

		/// <summary>
		/// Static so queued files outlive any window; the checklist is only a view of this list,
		/// kept in the same order.
		/// </summary>
		private static System.ComponentModel.BindingList<QueuedFile> prequeued_files = new System.ComponentModel.BindingList<QueuedFile>();

		/// <summary>
		/// The open window, or null; _addFile reads it to decide whether a new window must be
		/// scheduled.
		/// </summary>
		public static PreQueueForm myself = null;
		/// <summary>
		/// Set while updateUserCombobox refills the combo, so userCombobox_SelectedIndexChanged
		/// ignores those selections.
		/// </summary>
		private bool disable_user_select;
		private bool clearing;

		/// <summary>
		/// Pending debounce timer, or null when none is running.
		/// </summary>
		private static System.Windows.Forms.Timer delaytimer = null;

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ComboBox attachmentcombo;
		private System.Windows.Forms.CheckedListBox prequeue_documents;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label_all_documents;
		private System.Windows.Forms.Label label_selected_documents;
		private System.Windows.Forms.Button select_all;
		private System.Windows.Forms.Button unselect_all;
		private System.Windows.Forms.Button button_upload;
		private System.Windows.Forms.Button button_cancel;
		private System.Windows.Forms.ComboBox envelopecombo;
		private System.Windows.Forms.ComboBox papercombo;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox userCombobox;
		private System.Windows.Forms.Panel panel1;

		public PreQueueForm()
		{
			InitializeComponent();
			clearing = false;
			prequeued_files.ListChanged += Prequeued_files_ListChanged;
			// Called once by hand to show files queued before this window existed; the handler
			// does not read its event argument.
			Prequeued_files_ListChanged(this, null);
			// Stays disabled until setOptions has filled paper, envelope and attachment choices.
			panel1.Enabled = false;
			updateUserCombobox();
		}

		private void updateUserCombobox(string token = null)
		{
			disable_user_select = true;
			List<string> identityNames = Program.appContext.identityNames();
			userCombobox.Items.Clear();
			// A placeholder is added for zero or several identities; the selection handler skips
			// text starting with "--".
			if (identityNames.Count != 1)
				userCombobox.Items.Add("--------------");
			string current_user = MyApplicationContext.LoggedInUserName(token);
			foreach (string u in identityNames)
			{
				userCombobox.Items.Add(u);
				if (u == current_user)
					userCombobox.SelectedItem = u;
			}
			userCombobox.Enabled = identityNames.Count > 1;
			// Without a token index 0 wins: the placeholder when there are two identities, or the
			// only identity, with the combo disabled, when there is one.
			if(token == null && userCombobox.Items.Count >= 1)
				userCombobox.SelectedItem = userCombobox.Items[0];
			disable_user_select = false;
		}

		public void setOptions(string token, BackendCommunication.PreUploadOptions options)
		{
			updateUserCombobox(token);
			attachmentcombo.Items.Clear();
			attachmentcombo.Items.Add(">>Automatische Erkennung<<");
			foreach (BackendCommunication.AttachmentSet x in options.attachmentsets)
			{
				attachmentcombo.Items.Add(x);
			}
			// Index 0 is the automatic-detection entry, which button_upload_Click turns into a
			// null forced_att.
			attachmentcombo.SelectedIndex = 0;
			foreach (BackendCommunication.Material x in options.attachments)
			{
				attachmentcombo.Items.Add(x);
			}

			papercombo.Items.Clear();
			foreach (BackendCommunication.Material x in options.papers)
			{
				papercombo.Items.Add(x);
				// If no visible_id matches the default, no paper is preselected.
				if (x.visible_id == options.default_paper)
					papercombo.SelectedItem = x;
			}
			envelopecombo.Items.Clear();
			foreach (BackendCommunication.Material x in options.envelopes)
			{
				envelopecombo.Items.Add(x);
				if (x.visible_id == options.default_envelope)
					envelopecombo.SelectedItem = x;
			}

			panel1.Enabled = true;
		}

		private void Prequeued_files_ListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
		{
			clearing = true;
			prequeue_documents.Items.Clear();
			clearing = false;
			foreach (var x in prequeued_files)
			{
				// Re-adding with IsChecked keeps each check mark across rebuilds.
				prequeue_documents.Items.Add(x, x.IsChecked);
			}
			label_selected_documents.Text = string.Format("Ausgewählte Dokumente: {0}/{1}", prequeue_documents.CheckedItems.Count, prequeue_documents.Items.Count);
			label_all_documents.Text = string.Format("Dokumente in Warteschlange: {0}", prequeue_documents.Items.Count);
		}

		private void select_all_Click(object sender, EventArgs e)
		{
			for (int i = 0; i < prequeue_documents.Items.Count; ++i)
			{
				prequeue_documents.SetItemChecked(i, true);
				// Index i in the checklist is the same file as index i in the list, because both
				// share the same order.
				prequeued_files.Skip(i).First().IsChecked = true;
			}
		}

		private void unselect_all_Click(object sender, EventArgs e)
		{
			for (int i = 0; i < prequeue_documents.Items.Count; ++i)
			{
				prequeue_documents.SetItemChecked(i, false);
				prequeued_files.Skip(i).First().IsChecked = false;
			}
		}

		private void prequeue_documents_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			prequeued_files.Skip(e.Index).First().IsChecked = (e.NewValue == CheckState.Checked);
			int delta = 0;
			// ItemCheck fires before CheckedItems is updated, so delta corrects the count: with 2
			// of 5 checked, checking one shows 3/5.
			if(e.NewValue != e.CurrentValue )
				if (e.NewValue == CheckState.Checked)
					delta = 1;
				else
					delta = -1;

			label_selected_documents.Text = string.Format("Ausgewählte Dokumente: {0}/{1}", prequeue_documents.CheckedItems.Count + delta, prequeue_documents.Items.Count);
		}

		private static void _addFile(QueuedFile qf)
		{
			prequeued_files.Add(qf);
			// With a window open, its ListChanged handler shows the new file at once.
			if (myself == null)
			{
				if (delaytimer == null)
				{
					delaytimer = new System.Windows.Forms.Timer();
					delaytimer.Interval = 2000;
					delaytimer.Tick += Delaytimer_Tick;
					delaytimer.Start();
				}
				else
				{
					// Restarting resets the 2000 ms wait: files at 0 s and 1.5 s open the window
					// at 3.5 s.
					delaytimer.Stop();
					delaytimer.Start();
				}
			}
		}

		private static void Delaytimer_Tick(object sender, EventArgs e)
		{
			delaytimer.Stop();
			// Cleared so a file arriving after this window closes creates a fresh timer.
			delaytimer = null;
			myself = new PreQueueForm();
			Program.appContext.getPreQueueOptions(null);
			myself.TopMost = true;
			myself.Show();
		}

		public static void addFile(QueuedFile qf)
		{
			// The list raises ListChanged into window controls, so changes must run on the UI
			// thread.
			if(Program.globalForm.InvokeRequired)
				Program.globalForm.Invoke(new System.Windows.Forms.MethodInvoker(() =>
				{
					_addFile(qf);
				}));
			else
				_addFile(qf);
		}

		private void PreQueueForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			if (myself == this)
				myself = null;
			// The static list would otherwise keep calling into this closed window.
			prequeued_files.ListChanged -= Prequeued_files_ListChanged;
		}

		private void button_cancel_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show("Sind Sie sicher, alle Dokumente in der Liste werden gelöscht und nicht versendet", "Abbruch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
				// Close runs first, so FormClosed unsubscribes the handler before each file is
				// deleted from disk and removed from the head of the list.
				int cnt = prequeued_files.Count;
				Close();
				for(int i = 0; i < cnt; ++i)
				{
					QueuedFile qf = prequeued_files.First<QueuedFile>();
					System.IO.File.Delete(qf.FilePath);
					prequeued_files.Remove(qf);
				}
			}
		}

		private void button_upload_Click(object sender, EventArgs e)
		{
			// Resolved from the shown name; the placeholder or an unknown user gives null and
			// aborts.
			string token = Program.appContext.getTokenForUser(userCombobox.Text);
			if(token == null)
			{
				MessageBox.Show("Benutzerauswahl Fehler", "Abbruch", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Checked files are copied out first because removing items below would change
			// CheckedItems during the loop.
			QueuedFile[] qfs = new QueuedFile[prequeue_documents.CheckedItems.Count];
			int n = 0;
			foreach (var qf in prequeue_documents.CheckedItems)
			{
				qfs[n] = (QueuedFile)qf;
				++n;
			}

			int cnt = qfs.Length;
			string set_name = null;
			// Timestamp, file count and a random number 0–1023 joined by '+' tag the files sent
			// together; each file also gets that count.
			if(cnt > 0)
				set_name = string.Format("{0:yyyy-MM-dd HH:mm:ss}+{1}+{2}", System.DateTime.Now, cnt, random.Next(1024));

			string paper = ((BackendCommunication.Material)papercombo.SelectedItem).visible_id;
			string envelope = ((BackendCommunication.Material)envelopecombo.SelectedItem).visible_id;

			string forced_att = null;
			// A single material becomes "a:" plus its visible_id and a set becomes "s:" plus its
			// selector; the automatic-detection string matches neither.
			BackendCommunication.Material m = attachmentcombo.SelectedItem as BackendCommunication.Material;
			if (m != null)
				forced_att = "a:" + m.visible_id;
			else
			{
				BackendCommunication.AttachmentSet ms = attachmentcombo.SelectedItem as BackendCommunication.AttachmentSet;
				if (ms != null)
					forced_att = "s:" + ms.selector;
			}

			foreach (QueuedFile qf in qfs)
			{
				qf.paper = paper;
				qf.envelope = envelope;
				qf.forced_att = forced_att;
				qf.set_identifier = set_name;
				qf.set_element_count = cnt;
				qf.token = token;
				Program.appContext.loadFile(qf);
				prequeue_documents.Items.Remove(qf);
				prequeued_files.Remove(qf);
			}
			// Unchecked files stay queued and keep the window open.
			if(prequeue_documents.Items.Count == 0)
				myself.Close();
		}

		private void PreQueueForm_Load(object sender, EventArgs e)
		{

		}

		private void label4_Click(object sender, EventArgs e)
		{

		}

		private void userCombobox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (disable_user_select)
				return;
			// Stays disabled while options for the newly chosen user load; setOptions enables it
			// again.
			panel1.Enabled = false;
			if (userCombobox.Text.StartsWith("--"))
				return;
			string token = Program.appContext.getTokenForUser(userCombobox.Text);
			if (token == null)
				return;
			BackendCommunication.guiPreUploadOptions(token, this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The sample items are replaced when the constructor's first list rebuild clears the
		/// checklist.
		/// </summary>
		private void InitializeComponent()
		{
			this.attachmentcombo = new System.Windows.Forms.ComboBox();
			this.prequeue_documents = new System.Windows.Forms.CheckedListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label_all_documents = new System.Windows.Forms.Label();
			this.label_selected_documents = new System.Windows.Forms.Label();
			this.select_all = new System.Windows.Forms.Button();
			this.unselect_all = new System.Windows.Forms.Button();
			this.button_upload = new System.Windows.Forms.Button();
			this.button_cancel = new System.Windows.Forms.Button();
			this.envelopecombo = new System.Windows.Forms.ComboBox();
			this.papercombo = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.userCombobox = new System.Windows.Forms.ComboBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// attachmentcombo
			// 
			this.attachmentcombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.attachmentcombo.FormattingEnabled = true;
			this.attachmentcombo.Location = new System.Drawing.Point(273, 100);
			this.attachmentcombo.Name = "attachmentcombo";
			this.attachmentcombo.Size = new System.Drawing.Size(336, 33);
			this.attachmentcombo.TabIndex = 0;
			// 
			// prequeue_documents
			// 
			this.prequeue_documents.FormattingEnabled = true;
			this.prequeue_documents.Items.AddRange(new object[] {
			"Item1",
			"Item2",
			"Item3",
			"Item4"});
			this.prequeue_documents.Location = new System.Drawing.Point(3, 44);
			this.prequeue_documents.Name = "prequeue_documents";
			this.prequeue_documents.Size = new System.Drawing.Size(610, 264);
			this.prequeue_documents.TabIndex = 1;
			this.prequeue_documents.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.prequeue_documents_ItemCheck);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(9, 107);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(204, 25);
			this.label1.TabIndex = 2;
			this.label1.Text = "Anhang hinzufügen:";
			// 
			// label_all_documents
			// 
			this.label_all_documents.AutoSize = true;
			this.label_all_documents.Location = new System.Drawing.Point(1, 2);
			this.label_all_documents.Name = "label_all_documents";
			this.label_all_documents.Size = new System.Drawing.Size(70, 25);
			this.label_all_documents.TabIndex = 3;
			this.label_all_documents.Text = "label2";
			// 
			// label_selected_documents
			// 
			this.label_selected_documents.AutoSize = true;
			this.label_selected_documents.Location = new System.Drawing.Point(1, 315);
			this.label_selected_documents.Name = "label_selected_documents";
			this.label_selected_documents.Size = new System.Drawing.Size(70, 25);
			this.label_selected_documents.TabIndex = 4;
			this.label_selected_documents.Text = "label2";
			// 
			// select_all
			// 
			this.select_all.Location = new System.Drawing.Point(1, 350);
			this.select_all.Name = "select_all";
			this.select_all.Size = new System.Drawing.Size(236, 61);
			this.select_all.TabIndex = 5;
			this.select_all.Text = "Alle auswählen";
			this.select_all.UseVisualStyleBackColor = true;
			this.select_all.Click += new System.EventHandler(this.select_all_Click);
			// 
			// unselect_all
			// 
			this.unselect_all.Location = new System.Drawing.Point(377, 350);
			this.unselect_all.Name = "unselect_all";
			this.unselect_all.Size = new System.Drawing.Size(236, 61);
			this.unselect_all.TabIndex = 6;
			this.unselect_all.Text = "Alle abwählen";
			this.unselect_all.UseVisualStyleBackColor = true;
			this.unselect_all.Click += new System.EventHandler(this.unselect_all_Click);
			// 
			// button_upload
			// 
			this.button_upload.Location = new System.Drawing.Point(-3, 156);
			this.button_upload.Name = "button_upload";
			this.button_upload.Size = new System.Drawing.Size(236, 61);
			this.button_upload.TabIndex = 7;
			this.button_upload.Text = "upload";
			this.button_upload.UseVisualStyleBackColor = true;
			this.button_upload.Click += new System.EventHandler(this.button_upload_Click);
			// 
			// button_cancel
			// 
			this.button_cancel.Location = new System.Drawing.Point(373, 156);
			this.button_cancel.Name = "button_cancel";
			this.button_cancel.Size = new System.Drawing.Size(236, 61);
			this.button_cancel.TabIndex = 8;
			this.button_cancel.Text = "abbrechen";
			this.button_cancel.UseVisualStyleBackColor = true;
			this.button_cancel.Click += new System.EventHandler(this.button_cancel_Click);
			// 
			// envelopecombo
			// 
			this.envelopecombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.envelopecombo.FormattingEnabled = true;
			this.envelopecombo.Location = new System.Drawing.Point(273, 52);
			this.envelopecombo.Name = "envelopecombo";
			this.envelopecombo.Size = new System.Drawing.Size(336, 33);
			this.envelopecombo.TabIndex = 9;
			// 
			// papercombo
			// 
			this.papercombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.papercombo.FormattingEnabled = true;
			this.papercombo.Location = new System.Drawing.Point(273, 8);
			this.papercombo.Name = "papercombo";
			this.papercombo.Size = new System.Drawing.Size(336, 33);
			this.papercombo.TabIndex = 10;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(67, 59);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(148, 25);
			this.label2.TabIndex = 11;
			this.label2.Text = "Briefumschlag";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(140, 12);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(74, 25);
			this.label3.TabIndex = 12;
			this.label3.Text = "Papier";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(-2, 431);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(269, 25);
			this.label4.TabIndex = 13;
			this.label4.Text = "zu verwendender Benutzer";
			this.label4.Click += new System.EventHandler(this.label4_Click);
			// 
			// userCombobox
			// 
			this.userCombobox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.userCombobox.FormattingEnabled = true;
			this.userCombobox.Location = new System.Drawing.Point(115, 459);
			this.userCombobox.Name = "userCombobox";
			this.userCombobox.Size = new System.Drawing.Size(338, 33);
			this.userCombobox.TabIndex = 14;
			this.userCombobox.SelectedIndexChanged += new System.EventHandler(this.userCombobox_SelectedIndexChanged);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.button_cancel);
			this.panel1.Controls.Add(this.attachmentcombo);
			this.panel1.Controls.Add(this.label1);
			this.panel1.Controls.Add(this.label3);
			this.panel1.Controls.Add(this.button_upload);
			this.panel1.Controls.Add(this.label2);
			this.panel1.Controls.Add(this.envelopecombo);
			this.panel1.Controls.Add(this.papercombo);
			this.panel1.Location = new System.Drawing.Point(3, 519);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(612, 230);
			this.panel1.TabIndex = 15;
			// 
			// PreQueueForm
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(615, 753);
			this.ControlBox = false;
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.userCombobox);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.unselect_all);
			this.Controls.Add(this.select_all);
			this.Controls.Add(this.label_selected_documents);
			this.Controls.Add(this.label_all_documents);
			this.Controls.Add(this.prequeue_documents);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "PreQueueForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Uploadwarteschlange";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PreQueueForm_FormClosed);
			this.Load += new System.EventHandler(this.PreQueueForm_Load);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
