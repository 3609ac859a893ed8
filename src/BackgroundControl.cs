using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Transform
{
    /// <summary>
    /// Control representing the album art image and how it should be converted into NES-compatible color
    /// and character data.
    /// </summary>
    public partial class BackgroundControl : UserControl
    {
        /// <summary>
        /// Initializes a new <see cref="BackgroundControl"/> class.
        /// </summary>
        public BackgroundControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Occurs when the <see cref="NesImage"/> property changes.
        /// </summary>
        public event EventHandler NesImageChanged;

        /// <summary>
        /// Gets a path to the image from which the <see cref="NesImage"/> is derived.
        /// </summary>
        public string SourcePath
        {
            get
            {
                return m_sourceImageTextBox.Text;
            }
        }

        /// <summary>
        /// Gets a <see cref="Transform.NesImage"/> representing the album art.
        /// </summary>
        public NesImage NesImage
        {
            get
            {
                return m_image;
            }
        }

        /// <summary>
        /// Sets the <see cref="NesImage"/> and source path in one shot.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="nesImage"></param>
        public void SetNesImage( string sourcePath, NesImage nesImage )
        {
            // The control takes the passed image and keeps it; it does not dispose the image it
            // replaces. A null nesImage or sourcePath throws here.
            m_image = nesImage;
            m_pictureBox.Image = m_image.Preview;
            m_ditherCheckBox.Checked = nesImage.Dithered;
            m_sourceImageTextBox.Text = sourcePath;
            // Moving the caret to the end and scrolling keeps the file name, not the drive and
            // folders, visible in the narrow read-only box.
            m_sourceImageTextBox.Select( sourcePath.Length, 0 );
            m_sourceImageTextBox.ScrollToCaret();
        }

        private void LoadImage( string imagePath )
        {
            Bitmap image;
            try
            {
                // Any load failure, including a file that is not a bitmap-compatible image, is
                // reported and leaves the current image and path unchanged.
                image = (Bitmap)Bitmap.FromFile( imagePath );
            }
            catch( Exception e )
            {
                MessageBox.Show( string.Format( "Failed to open album art file '{0}': {1}", imagePath, e.Message ), "Error" );
                return;
            }

            // The conversion follows the current dither setting, so a new picture matches what the
            // check box shows.
            NesImage art = new NesImage( image, m_ditherCheckBox.Checked );
            SetNesImage( imagePath, art );
            DispatchNesImageChanged();
        }

        private void DispatchNesImageChanged()
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            var imageChanged = NesImageChanged;
            if( imageChanged != null )
            {
                imageChanged( this, null );
            }
        }

        private void m_sourceImageBrowseButton_Click( object sender, EventArgs e )
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.Filter = "Image Files (*.bmp, *.gif, *.jpeg, *.png, *.tiff)|*.bmp;*.gif;*.jpg;*.jpeg;*.png;*.tiff";
            openFileDialog.Multiselect = false;
            if( openFileDialog.ShowDialog() == DialogResult.OK )
            {
                LoadImage( openFileDialog.FileName );
            }
            openFileDialog.Dispose();
        }

        private void m_ditherCheckBox_CheckedChanged( object sender, EventArgs e )
        {
            // Toggling dither before any picture is loaded has nothing to convert, so it is
            // ignored.
            if( m_image == null )
            {
                return;
            }

            // The conversion is redone from the original source bitmap, not from the
            // already-reduced image, so switching dither back and forth does not stack losses.
            NesImage image = new NesImage( m_image.Source, m_ditherCheckBox.Checked );
            SetNesImage( SourcePath, image );

            DispatchNesImageChanged();
        }

        private NesImage m_image;
    }
}
