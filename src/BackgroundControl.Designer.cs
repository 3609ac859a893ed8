namespace Transform
{
    partial class BackgroundControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_pictureBox = new System.Windows.Forms.PictureBox();
            this.m_sourceImageTextBox = new System.Windows.Forms.TextBox();
            this.m_sourceImageBrowseButton = new System.Windows.Forms.Button();
            this.m_ditherCheckBox = new System.Windows.Forms.CheckBox();
            this.m_sourceImageLabel = new System.Windows.Forms.Label();
            ( ( System.ComponentModel.ISupportInitialize )( this.m_pictureBox ) ).BeginInit();
            this.SuspendLayout();
            // 
            // m_pictureBox
            // 
            this.m_pictureBox.BackColor = System.Drawing.SystemColors.ControlDark;
            this.m_pictureBox.Location = new System.Drawing.Point( 3, 3 );
            this.m_pictureBox.Name = "m_pictureBox";
            this.m_pictureBox.Size = new System.Drawing.Size( 256, 240 );
            this.m_pictureBox.TabIndex = 0;
            this.m_pictureBox.TabStop = false;
            // 
            // m_sourceImageTextBox
            // 
            this.m_sourceImageTextBox.Location = new System.Drawing.Point( 81, 251 );
            this.m_sourceImageTextBox.Name = "m_sourceImageTextBox";
            this.m_sourceImageTextBox.ReadOnly = true;
            this.m_sourceImageTextBox.Size = new System.Drawing.Size( 148, 20 );
            this.m_sourceImageTextBox.TabIndex = 1;
            // 
            // m_sourceImageBrowseButton
            // 
            this.m_sourceImageBrowseButton.Location = new System.Drawing.Point( 235, 249 );
            this.m_sourceImageBrowseButton.Name = "m_sourceImageBrowseButton";
            this.m_sourceImageBrowseButton.Size = new System.Drawing.Size( 24, 23 );
            this.m_sourceImageBrowseButton.TabIndex = 2;
            this.m_sourceImageBrowseButton.Text = "...";
            this.m_sourceImageBrowseButton.UseVisualStyleBackColor = true;
            this.m_sourceImageBrowseButton.Click += new System.EventHandler( this.m_sourceImageBrowseButton_Click );
            // 
            // m_ditherCheckBox
            // 
            this.m_ditherCheckBox.AutoSize = true;
            this.m_ditherCheckBox.Location = new System.Drawing.Point( 205, 277 );
            this.m_ditherCheckBox.Name = "m_ditherCheckBox";
            this.m_ditherCheckBox.Size = new System.Drawing.Size( 54, 17 );
            this.m_ditherCheckBox.TabIndex = 3;
            this.m_ditherCheckBox.Text = "Dither";
            this.m_ditherCheckBox.UseVisualStyleBackColor = true;
            this.m_ditherCheckBox.CheckedChanged += new System.EventHandler( this.m_ditherCheckBox_CheckedChanged );
            // 
            // m_sourceImageLabel
            // 
            this.m_sourceImageLabel.AutoSize = true;
            this.m_sourceImageLabel.Location = new System.Drawing.Point( 3, 254 );
            this.m_sourceImageLabel.Name = "m_sourceImageLabel";
            this.m_sourceImageLabel.Size = new System.Drawing.Size( 72, 13 );
            this.m_sourceImageLabel.TabIndex = 4;
            this.m_sourceImageLabel.Text = "Source image";
            // 
            // BackgroundControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add( this.m_sourceImageLabel );
            this.Controls.Add( this.m_ditherCheckBox );
            this.Controls.Add( this.m_sourceImageBrowseButton );
            this.Controls.Add( this.m_sourceImageTextBox );
            this.Controls.Add( this.m_pictureBox );
            this.Name = "BackgroundControl";
            this.Size = new System.Drawing.Size( 262, 297 );
            ( ( System.ComponentModel.ISupportInitialize )( this.m_pictureBox ) ).EndInit();
            this.ResumeLayout( false );
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox m_pictureBox;
        private System.Windows.Forms.TextBox m_sourceImageTextBox;
        private System.Windows.Forms.Button m_sourceImageBrowseButton;
        private System.Windows.Forms.CheckBox m_ditherCheckBox;
        private System.Windows.Forms.Label m_sourceImageLabel;
    }
}
