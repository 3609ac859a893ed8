/*
 * Drives a single window where the user picks an NSF file, sees its album and artist names, sets
 * album art and exports a ROM. All state lives in one RomProject created in OnLoad. The browse
 * button and the art control's NesImageChanged event write into that project, and ResetUI copies
 * it back into the controls. Export stays disabled until parsed NSF data is loaded, and a
 * successful export offers to launch the ROM in a bundled emulator.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace Transform
{
	public class ProjectForm : Form
	{
		private System.ComponentModel.IContainer components;
		private GroupBox m_albumGroupBox;
		private Label m_sourceNsfLabel;
		private TextBox m_sourceNsfTextBox;
		private Button m_sourceNsfBrowseButton;
		private Label m_artistLabel;
		private Label m_albumLabel;
		private TextBox m_artistTextBox;
		private TextBox m_albumTextBox;
		private BackgroundControl m_albumArtBackground;
		private GroupBox m_albumArtGroupBox;
		private Button m_exportButton;

		private RomProject m_romProject;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProjectForm));
			m_albumGroupBox = new System.Windows.Forms.GroupBox();
			m_artistLabel = new System.Windows.Forms.Label();
			m_albumLabel = new System.Windows.Forms.Label();
			m_artistTextBox = new System.Windows.Forms.TextBox();
			m_albumTextBox = new System.Windows.Forms.TextBox();
			m_sourceNsfLabel = new System.Windows.Forms.Label();
			m_sourceNsfTextBox = new System.Windows.Forms.TextBox();
			m_sourceNsfBrowseButton = new System.Windows.Forms.Button();
			m_albumArtGroupBox = new System.Windows.Forms.GroupBox();
			m_exportButton = new System.Windows.Forms.Button();
			m_albumArtBackground = new Transform.BackgroundControl();
			m_albumGroupBox.SuspendLayout();
			m_albumArtGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_albumGroupBox
			// 
			m_albumGroupBox.Controls.Add(m_artistLabel);
			m_albumGroupBox.Controls.Add(m_albumLabel);
			m_albumGroupBox.Controls.Add(m_artistTextBox);
			m_albumGroupBox.Controls.Add(m_albumTextBox);
			m_albumGroupBox.Controls.Add(m_sourceNsfLabel);
			m_albumGroupBox.Controls.Add(m_sourceNsfTextBox);
			m_albumGroupBox.Controls.Add(m_sourceNsfBrowseButton);
			m_albumGroupBox.Location = new System.Drawing.Point(12, 12);
			m_albumGroupBox.Name = "m_albumGroupBox";
			m_albumGroupBox.Size = new System.Drawing.Size(274, 104);
			m_albumGroupBox.TabIndex = 0;
			m_albumGroupBox.TabStop = false;
			m_albumGroupBox.Text = "Album details";
			// 
			// m_artistLabel
			// 
			m_artistLabel.AutoSize = true;
			m_artistLabel.Location = new System.Drawing.Point(6, 79);
			m_artistLabel.Name = "m_artistLabel";
			m_artistLabel.Size = new System.Drawing.Size(30, 13);
			m_artistLabel.TabIndex = 5;
			m_artistLabel.Text = "Artist";
			// 
			// m_albumLabel
			// 
			m_albumLabel.AutoSize = true;
			m_albumLabel.Location = new System.Drawing.Point(6, 52);
			m_albumLabel.Name = "m_albumLabel";
			m_albumLabel.Size = new System.Drawing.Size(36, 13);
			m_albumLabel.TabIndex = 2;
			m_albumLabel.Text = "Album";
			// 
			// m_artistTextBox
			// 
			m_artistTextBox.Anchor = ((AnchorStyles)(((AnchorStyles.Left | AnchorStyles.Right))));
			m_artistTextBox.Enabled = false;
			m_artistTextBox.Location = new System.Drawing.Point(77, 76);
			m_artistTextBox.Name = "m_artistTextBox";
			m_artistTextBox.Size = new System.Drawing.Size(189, 20);
			m_artistTextBox.TabIndex = 4;
			// 
			// m_albumTextBox
			// 
			m_albumTextBox.Anchor = ((AnchorStyles)(((AnchorStyles.Left | AnchorStyles.Right))));
			m_albumTextBox.Enabled = false;
			m_albumTextBox.Location = new System.Drawing.Point(77, 49);
			m_albumTextBox.Name = "m_albumTextBox";
			m_albumTextBox.Size = new System.Drawing.Size(190, 20);
			m_albumTextBox.TabIndex = 3;
			// 
			// m_sourceNsfLabel
			// 
			m_sourceNsfLabel.AutoSize = true;
			m_sourceNsfLabel.Location = new System.Drawing.Point(6, 24);
			m_sourceNsfLabel.Name = "m_sourceNsfLabel";
			m_sourceNsfLabel.Size = new System.Drawing.Size(65, 13);
			m_sourceNsfLabel.TabIndex = 2;
			m_sourceNsfLabel.Text = "Source NSF";
			// 
			// m_sourceNsfTextBox
			// 
			m_sourceNsfTextBox.Anchor = ((AnchorStyles)(((AnchorStyles.Left | AnchorStyles.Right))));
			m_sourceNsfTextBox.Location = new System.Drawing.Point(77, 21);
			m_sourceNsfTextBox.Name = "m_sourceNsfTextBox";
			m_sourceNsfTextBox.ReadOnly = true;
			m_sourceNsfTextBox.Size = new System.Drawing.Size(161, 20);
			m_sourceNsfTextBox.TabIndex = 1;
			// 
			// m_sourceNsfBrowseButton
			// 
			m_sourceNsfBrowseButton.Anchor = ((AnchorStyles)((AnchorStyles.Right)));
			m_sourceNsfBrowseButton.Location = new System.Drawing.Point(244, 19);
			m_sourceNsfBrowseButton.Name = "m_sourceNsfBrowseButton";
			m_sourceNsfBrowseButton.Size = new System.Drawing.Size(24, 23);
			m_sourceNsfBrowseButton.TabIndex = 0;
			m_sourceNsfBrowseButton.Text = "...";
			m_sourceNsfBrowseButton.UseVisualStyleBackColor = true;
			m_sourceNsfBrowseButton.Click += new System.EventHandler(this.m_sourceNsfBrowseButton_Click);
			// 
			// m_albumArtGroupBox
			// 
			m_albumArtGroupBox.Controls.Add(m_albumArtBackground);
			m_albumArtGroupBox.Location = new System.Drawing.Point(12, 122);
			m_albumArtGroupBox.Name = "m_albumArtGroupBox";
			m_albumArtGroupBox.Size = new System.Drawing.Size(274, 324);
			m_albumArtGroupBox.TabIndex = 3;
			m_albumArtGroupBox.TabStop = false;
			m_albumArtGroupBox.Text = "Album art";
			// 
			// m_exportButton
			// 
			m_exportButton.Enabled = false;
			m_exportButton.Location = new System.Drawing.Point(12, 453);
			m_exportButton.Name = "m_exportButton";
			m_exportButton.Size = new System.Drawing.Size(274, 23);
			m_exportButton.TabIndex = 6;
			m_exportButton.Text = "Make a rom!";
			m_exportButton.UseVisualStyleBackColor = true;
			m_exportButton.Click += new System.EventHandler(this.m_exportButton_Click);
			// 
			// m_albumArtBackground
			// 
			m_albumArtBackground.Location = new System.Drawing.Point(6, 19);
			m_albumArtBackground.Name = "m_albumArtBackground";
			m_albumArtBackground.Size = new System.Drawing.Size(262, 297);
			m_albumArtBackground.TabIndex = 2;
			// 
			// ProjectForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(296, 486);
			this.Controls.Add(m_exportButton);
			this.Controls.Add(m_albumArtGroupBox);
			this.Controls.Add(m_albumGroupBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ProjectForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Transform";
			m_albumGroupBox.ResumeLayout(false);
			m_albumGroupBox.PerformLayout();
			m_albumArtGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		public ProjectForm()
		{
			InitializeComponent();
			// The handler writes into m_romProject, which only exists once OnLoad has run.
			m_albumArtBackground.NesImageChanged += OnNesImageChanged;
		}

		protected override void OnLoad(EventArgs e)
		{
			m_romProject = new RomProject();
			ResetUI();
		}

		private void OnNesImageChanged(object sender, EventArgs e)
		{
			m_romProject.SetAlbumImage(m_albumArtBackground.SourcePath, m_albumArtBackground.NesImage);
		}

		private void m_sourceNsfBrowseButton_Click(object sender, EventArgs e)
		{
			string nsfPath;
			NsfData nsfData;
			if (!FindNsfData(out nsfPath, out nsfData))
			{
				return;
			}

			m_romProject.SetNsf(nsfPath, nsfData);
			ResetUI();
		}

		private void ResetUI()
		{
			m_sourceNsfTextBox.ResetText();
			m_albumTextBox.ResetText();
			m_artistTextBox.ResetText();

			// Export needs parsed NSF data; with none loaded, the text boxes stay empty and the
			// button stays disabled.
			bool exportEnabled = m_romProject.NsfData != null;
			m_exportButton.Enabled = exportEnabled;

			if (exportEnabled)
			{
				m_sourceNsfTextBox.Text = m_romProject.NsfPath;
				// Moving the caret to the end and scrolling to it keeps the file name visible when
				// a long path overflows the read-only box.
				m_sourceNsfTextBox.Select(m_sourceNsfTextBox.Text.Length, 0);
				m_sourceNsfTextBox.ScrollToCaret();
				m_albumTextBox.Text = m_romProject.NsfData.AlbumName;
				m_artistTextBox.Text = m_romProject.NsfData.ArtistName;
			}

			// With no art chosen yet, the embedded splash bitmap becomes the album image with an
			// empty source path, so the art control is still given an image to show.
			if (m_romProject.AlbumImage == null)
			{
				Bitmap splashImage = Transform.Properties.Resources.TransformSplash;
				NesImage nesImage = new NesImage(splashImage, false);
				m_romProject.SetAlbumImage(string.Empty, nesImage);
			}

			m_albumArtBackground.SetNesImage(m_romProject.AlbumImagePath, m_romProject.AlbumImage);
		}

		/// <summary>
		/// Loops until the user cancels or picks a file that opens and parses; read or parse
		/// failures show an error and reopen the dialog. On cancel it returns false with both
		/// outputs null.
		/// </summary>
		private static bool FindNsfData(out string path, out NsfData data)
		{
			path = null;
			data = null;

			while (true)
			{
				var dialog = new OpenFileDialog();
				dialog.CheckFileExists = true;
				dialog.Filter = "NSF files (*.nsf)|*.nsf";
				dialog.Multiselect = false;

				if (dialog.ShowDialog() != DialogResult.OK)
				{
					dialog.Dispose();
					break;
				}

				string dataPath = dialog.FileName;
				dialog.Dispose();

				try
				{
					// The outputs are set only after Parse succeeds, so a failed attempt leaves
					// them null for the next pass.
					using (var stream = File.OpenRead(dataPath))
					{
						data = NsfData.Parse(stream);
						path = dataPath;
						return true;
					}
				}
				catch (IOException ex)
				{
					string message = string.Format("Failed to read {0}: {1}", dataPath, ex.Message);
					MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				catch (InvalidDataException ex)
				{
					string message = string.Format("NSF {0} appears to be invalid: {1}", dataPath, ex.Message);
					MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}

			return false;
		}

		private void m_exportButton_Click(object sender, EventArgs e)
		{
			var dialog = new SaveFileDialog();
			dialog.DefaultExt = ".nes";
			dialog.Filter = "NES Rom (*.nes)|*.nes";

			if (dialog.ShowDialog() != DialogResult.OK)
			{
				dialog.Dispose();
				return;
			}

			string romPath = dialog.FileName;
			// Only a successful export offers to launch the ROM; on failure the dialog is just
			// disposed.
			if (m_romProject.Export(romPath))
			{
				string message = string.Format("Exported {0} successfully\n\n<3\n\nWould you like to try running it in Nestopia?",
					Path.GetFileName(dialog.FileName));
				DialogResult result = MessageBox.Show(message, "Victory!", MessageBoxButtons.YesNo, MessageBoxIcon.None);
				if (result == DialogResult.Yes)
				{
					string nestopiaPath = Program.GetResourcePath("External\\Nestopia\\nestopia.exe");
					// The ROM path is quoted so a path containing spaces reaches the emulator as
					// one argument.
					System.Diagnostics.Process.Start(nestopiaPath, "\"" + romPath + "\"");
				}
			}
			dialog.Dispose();
		}
	}
}
