/*
 * Checks RomProject.Export on a project made from an NSF file and an album image. A valid project
 * yields a ROM of header, program and tile data. A player that doesn't assemble makes Export
 * return false, show a form titled Error and write no file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Transform.Tests
{
    public class RomProjectTests
    {
        [Fact]
        public void ExportWritesHeaderProgramAndTiles()
        {
            var music = new byte[] { 0xA9, 0x0F, 0x8D, 0x15, 0x40, 0x60 };
            var nsf = NsfDataTests.MakeNsf( 2, 0x8100, 0x8100, 0x8105, music );
            var image = new NesImage( NesImageTests.MakePicture(), false );
            var project = new RomProject();
            project.SetNsf( "test.nsf", NsfData.Parse( new MemoryStream( nsf ) ) );
            project.SetAlbumImage( string.Empty, image );
            string romPath = Path.GetTempFileName();

            Assert.True( project.Export( romPath ) );

            var rom = File.ReadAllBytes( romPath );
            // The file is a 16-byte header, 32 KB of program data and 8 KB of tile data.
            Assert.Equal( 16 + 32768 + 8192, rom.Length );
            // After the NES signature come two 16 KB program banks, one 8 KB tile bank and zero
            // flags.
            Assert.Equal( new byte[] { 0x4E, 0x45, 0x53, 0x1A, 2, 1, 0 }, rom.Take( 7 ) );
            // Program data starts at $8000, so the load address $8100 sits 0x100 bytes past the
            // header.
            Assert.Equal( music, rom.Skip( 16 + 0x100 ).Take( music.Length ) );
            Assert.Equal( NesImageTests.Write( image.WriteChrData ), rom.Skip( 16 + 32768 ) );
            // The reset vector is at $FFFC, file offset 16 + 0x7FFC. The test expects it to point
            // after the music and below the vectors.
            int reset = BitConverter.ToUInt16( rom, 16 + 0xFFFC - 0x8000 );
            Assert.InRange( reset, 0x8100 + music.Length, 0xFFF9 );
        }

        [Fact]
        public void ExportReportsAFailedAssembly()
        {
            // 32 KB of music at $8000 fills the whole range, so the player doesn't assemble.
            var nsf = NsfDataTests.MakeNsf( 1, 0x8000, 0x8000, 0x8000, new byte[0x8000] );
            var project = new RomProject();
            project.SetNsf( "test.nsf", NsfData.Parse( new MemoryStream( nsf ) ) );
            project.SetAlbumImage( string.Empty, new NesImage( NesImageTests.MakePicture(), false ) );
            // A fresh name avoids GetTempFileName, which creates the file and would defeat the
            // File.Exists check at the end.
            string romPath = Path.Combine( Path.GetTempPath(), Guid.NewGuid() + ".nes" );
            string shown = null;
            // A WinForms timer ticks only while a message loop runs on this thread, such as a
            // modal form opened inside Export. The handler records that form's title and closes it
            // so Export can return.
            var timer = new Timer { Interval = 100 };
            timer.Tick += ( sender, e ) =>
            {
                // ToList copies the collection first, because closing a form removes it from
                // OpenForms during the loop.
                foreach( var form in Application.OpenForms.Cast<Form>().ToList() )
                {
                    shown = form.Text;
                    form.Close();
                }
            };
            timer.Start();

            Assert.False( project.Export( romPath ) );

            timer.Dispose();
            Assert.Equal( "Error", shown );
            Assert.False( File.Exists( romPath ) );
        }
    }
}
