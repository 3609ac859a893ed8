/*
 * Keeps the NSF tune and the album-art image chosen for one ROM and turns them into an NES ROM
 * file. SetNsf and SetAlbumImage must both be called before Export, because Export reads the music
 * data, the addresses and the image without null checks. Export writes the music, palette and
 * name-table data to temporary files and fills placeholder tokens in a bundled assembly template
 * with those paths and the NSF addresses. It then runs the bundled assembler on the filled-in
 * source and writes the assembled program followed by the image's CHR bytes to the target path.
 * The project owns the album image and disposes it when it is replaced or when the project is
 * disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Transform
{
    class RomProject : IDisposable
    {
        public string NsfPath
        {
            get
            {
                return m_path;
            }
        }

        public NsfData NsfData
        {
            get
            {
                return m_data;
            }
        }

        public string AlbumImagePath
        {
            get
            {
                return m_albumImagePath;
            }
        }

        public NesImage AlbumImage
        {
            get
            {
                return m_albumImage;
            }
        }

        /// <summary>
        /// Only the album image holds resources here. Setting the field to null makes a second
        /// Dispose call do nothing, and afterwards AlbumImage returns null.
        /// </summary>
        public void Dispose()
        {
            if( m_albumImage != null )
            {
                m_albumImage.Dispose();
                m_albumImage = null;
            }
        }

        public void SetNsf( string path, NsfData data )
        {
            m_path = path;
            m_data = data;
        }

        public void SetAlbumImage( string path, NesImage image )
        {
            // The old image is disposed only when a different instance replaces it, so passing the
            // image already held just updates the path. Passing null disposes the old image and
            // clears it.
            if( m_albumImage != null && m_albumImage != image )
            {
                m_albumImage.Dispose();
            }
            m_albumImagePath = path;
            m_albumImage = image;
        }

        /// <summary>
        /// Exports an NES ROM to a specified path.
        /// </summary>
        /// 
        /// <param name="targetPath">The path to export the ROM to.  Must be writable.</param>
        /// 
        /// <returns><c>true</c> if the ROM exported successfully; otherwise, <c>false</c>.</returns>
        public bool Export( string targetPath )
        {
            // The music data goes to a file because the template takes it by path through
            // MusicDataPathToken. GetTempFileName creates the empty file, which OpenWrite then
            // fills.
            string dataPath = Path.GetTempFileName();
            using( var dataStream = File.OpenWrite( dataPath ) )
            {
                dataStream.Write( m_data.MusicData, 0, m_data.MusicData.Length );
                dataStream.Flush();
                dataStream.Close();
            }

            byte[] source;
            try
            {
                source = ReadData( GetResourcePath( VegaPlayPath ) );
            }
            catch( IOException e )
            {
                // At this point only the music temp file exists, so it is the only one to delete.
                File.Delete( dataPath );
                MessageBox.Show( string.Format( "Couldn't load internal assembly resource: {0}", e.Message ), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                return false;
            }

            byte[] chrData;
            // CHR data stays in memory because the template does not include it; it is appended
            // after the assembled binary at the end.
            using( var ms = new MemoryStream() )
            {
                m_albumImage.WriteChrData( ms );
                chrData = ms.ToArray();
            }

            string palettePath = Path.GetTempFileName();
            using( var paletteStream = File.OpenWrite( palettePath ) )
            {
                m_albumImage.WritePalData( paletteStream );
                paletteStream.Flush();
                paletteStream.Close();
            }

            string nametablePath = Path.GetTempFileName();
            using( var nametableStream = File.OpenWrite( nametablePath ) )
            {
                m_albumImage.WriteNamData( nametableStream );
                nametableStream.Flush();
                nametableStream.Close();
            }

            string assembly = Encoding.ASCII.GetString( source );
            var sb = new StringBuilder( assembly );
            // Values are written as assembler hex: a load address of 0x8000 becomes "$8000", and
            // 12 songs become "#$0C", an immediate operand. StringBuilder.Replace swaps every
            // occurrence of a token, not just the first.
            sb.Replace( LoadAddressToken, string.Format( "${0:X4}", m_data.LoadAddress ) );
            sb.Replace( InitAddressToken, string.Format( "${0:X4}", m_data.InitAddress ) );
            sb.Replace( PlayAddressToken, string.Format( "${0:X4}", m_data.PlayAddress ) );
            sb.Replace( TotalSongsToken, string.Format( "#${0:X2}", m_data.TotalSongs ) );
            // Paths are inserted exactly as GetTempFileName returned them, with no quoting or
            // escaping.
            sb.Replace( MusicDataPathToken, dataPath );
            sb.Replace( PaletteDataPathToken, palettePath );
            sb.Replace( NameTableDataPathToken, nametablePath );
            var vegaPlayData = sb.ToString();

            string vegaPlayPath = Path.GetTempFileName();
            var vegaPlayFileData = Encoding.ASCII.GetBytes( vegaPlayData );
            using( var vegaPlayStream = File.OpenWrite( vegaPlayPath ) )
            {
                vegaPlayStream.Write( vegaPlayFileData, 0, vegaPlayFileData.Length );
                vegaPlayStream.Flush();
                vegaPlayStream.Close();
            }

            // GetTempFileName creates this output file empty. If the assembler writes nothing,
            // ReadData returns a zero-length array, which the check after cleanup catches.
            string vegaPlayBinaryPath = Path.GetTempFileName();
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = GetResourcePath( Asm6Path );
            startInfo.WorkingDirectory = GetResourcePath( VegaPlayDir );
            // The source path comes first and the output path second. Each path is quoted so that
            // a temp path with spaces stays one argument.
            startInfo.Arguments = string.Format( "\"{0}\" \"{1}\"", vegaPlayPath, vegaPlayBinaryPath );
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            var process = Process.Start( startInfo );
            // Both redirected streams are drained while the assembler runs, so it can't block on a
            // full pipe; a failed run or an empty program is reported with what it printed.
            var errors = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + errors.Result;
            process.WaitForExit();
            bool assembled = process.ExitCode == 0;
            process.Dispose();

            // The binary must be read before the loop below deletes it, because it is one of the
            // temp files. All five temp files are removed whether or not assembly succeeded.
            var vegaPlayBinary = ReadData( vegaPlayBinaryPath );
            foreach( var tempPath in new[] { dataPath, palettePath, nametablePath, vegaPlayPath, vegaPlayBinaryPath } )
            {
                File.Delete( tempPath );
            }
            if( !assembled || vegaPlayBinary.Length == 0 )
            {
                MessageBox.Show( string.Format( "Couldn't assemble the ROM: {0}", output ), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                return false;
            }
            // The ROM is the assembled program followed directly by the CHR bytes. File.Create
            // truncates an existing file at the target.
            using( var resultStream = File.Create( targetPath ) )
            {
                resultStream.Write( vegaPlayBinary, 0, vegaPlayBinary.Length );
                resultStream.Write( chrData, 0, chrData.Length );
                resultStream.Flush();
                resultStream.Close();
            }


            return true;
        }


        /// <summary>
        /// Reads both the bundled template and the assembler's output.
        /// </summary>
        private static byte[] ReadData( string path )
        {
            using( var stream = File.OpenRead( path ) )
            {
                // Casting the length to int limits this to files under 2 GB; ReadBytes calls Read
                // until the buffer is full.
                int size = (int)stream.Length;
                return new BinaryReader( stream ).ReadBytes( size );
            }
        }

        /// <summary>
        /// Resolves against the application's base directory, not the current working directory, so
        /// the bundled tools are found whatever directory the program is started from.
        /// </summary>
        private static string GetResourcePath( string resource )
        {
            return Path.Combine( AppDomain.CurrentDomain.BaseDirectory, resource );
        }

        private const string VegaPlayPath = "External\\VegaPlay\\vegaplay.asm";
        private const string VegaPlayDir = "External\\VegaPlay";
        private const string Asm6Path = "External\\ASM6\\asm6.exe";

        /// <summary>
        /// These tokens are the placeholders in the template that Export fills in.
        /// </summary>
        private const string LoadAddressToken = "__TRANSFORM_LOAD_ADDRESS__";
        private const string InitAddressToken = "__TRANSFORM_INIT_ADDRESS__";
        private const string PlayAddressToken = "__TRANSFORM_PLAY_ADDRESS__";
        private const string TotalSongsToken = "__TRANSFORM_TOTAL_SONGS__";
        private const string MusicDataPathToken = "__TRANSFORM_MUSIC_DATA_PATH__";
        private const string PaletteDataPathToken = "__TRANSFORM_PALETTE_PATH__";
        private const string NameTableDataPathToken = "__TRANSFORM_NAME_TABLE_PATH__";

        /// <summary>
        /// These fields stay null until SetNsf and SetAlbumImage are called.
        /// </summary>
        private string m_path;
        private NsfData m_data;
        private string m_albumImagePath;
        private NesImage m_albumImage;
    }
}
