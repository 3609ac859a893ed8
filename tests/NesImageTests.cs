/*
 * Checks that NesImage turns a bitmap into a 256x240 preview and NES tile, name-table and palette
 * data, and that dithering changes the result. MakePicture builds a 320x120 gradient that
 * RomProjectTests also uses. Write captures whatever a writer method puts into a stream as a byte
 * array, so its size and contents can be compared.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace Transform.Tests
{
    public class NesImageTests
    {
        /// <summary>
        /// A colour gradient wider than the NES screen, so the conversion letterboxes it.
        /// </summary>
        internal static Bitmap MakePicture()
        {
            var picture = new Bitmap( 320, 120 );
            for( int y = 0; y < picture.Height; y++ )
            {
                for( int x = 0; x < picture.Width; x++ )
                {
                    // Each channel stays within 0..255, which Color.FromArgb requires: red reaches
                    // 319*255/320 = 254, green reaches 119*2 = 238, and blue wraps through the
                    // modulo.
                    picture.SetPixel( x, y, Color.FromArgb( x * 255 / 320, y * 2, ( x + y ) % 256 ) );
                }
            }
            return picture;
        }

        internal static byte[] Write( System.Action<Stream> write )
        {
            using( var stream = new MemoryStream() )
            {
                write( stream );
                // ToArray returns everything written, whatever the stream position, and copies it
                // before the using block disposes the stream.
                return stream.ToArray();
            }
        }

        [Fact]
        public void SplashConvertsAsTheStartShowsIt()
        {
            var image = new NesImage( Properties.Resources.TransformSplash, false );

            Assert.Equal( new Size( 256, 240 ), image.Preview.Size );
            Assert.Equal( Color.Black.ToArgb(), image.Preview.GetPixel( 128, 120 ).ToArgb() );
        }

        [Fact]
        public void PictureIsLetterboxedAndWrittenAsNesData()
        {
            var image = new NesImage( MakePicture(), false );

            // 320x120 scales by 0.8 to 256x96, drawn 72 rows down between black bars.
            Assert.Equal( Color.Black.ToArgb(), image.Preview.GetPixel( 128, 10 ).ToArgb() );
            // The picture covers rows 72 to 167 (72 + 96), so row 230 falls in the lower bar.
            Assert.Equal( Color.Black.ToArgb(), image.Preview.GetPixel( 128, 230 ).ToArgb() );
            // Row 160 is inside the picture, and x=250 maps back near source x 312, where red is
            // about 248, so this pixel can't be black.
            Assert.NotEqual( Color.Black.ToArgb(), image.Preview.GetPixel( 250, 160 ).ToArgb() );

            // 8192 bytes is 512 tiles of 16 bytes each.
            Assert.Equal( 8192, Write( image.WriteChrData ).Length );
            // 1024 bytes is 960 tile indices for 32x30 tiles plus 64 attribute bytes.
            Assert.Equal( 1024, Write( image.WriteNamData ).Length );
            var palette = Write( image.WritePalData );
            Assert.Equal( 32, palette.Length );
            // 32 bytes hold eight palettes of four entries, and the first entry of each palette
            // must be 0x0F.
            for( int i = 0; i < palette.Length; i += 4 )
            {
                Assert.Equal( 0x0F, palette[i] );
            }
        }

        [Fact]
        public void DitherConvertsTheSamePictureAgain()
        {
            var plain = new NesImage( MakePicture(), false );
            // The same source bitmap is converted again, so any difference in the output comes
            // from the dither flag.
            var dithered = new NesImage( plain.Source, true );

            Assert.True( dithered.Dithered );
            Assert.NotEqual( Write( plain.WriteChrData ), Write( dithered.WriteChrData ) );
        }
    }
}
