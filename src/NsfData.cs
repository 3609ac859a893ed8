using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Transform
{
    /// <summary>
    /// Represents a NSF music file.
    /// </summary>
    /// 
    /// <remarks>
    /// 
    /// See the NSF file format spec at http://nesdev.com/NSFFormat.txt.  Note that this implementation is not meant to be a
    /// fully complete parser for the format, it's only geared for simple (i.e. non-bank-switched) NSFs that contain real music.
    /// 
    /// </remarks>
    public class NsfData
    {
        /// <summary>
        /// Gets the album name from the NSF.
        /// </summary>
        public string AlbumName { get { return m_albumName; } }

        /// <summary>
        /// Gets the artist name from the NSF.
        /// </summary>
        public string ArtistName { get { return m_artistName; } }

        /// <summary>
        /// Gets the copyright info from the NSF.
        /// </summary>
        public string CopyrightInfo { get { return m_copyrightInfo; } }

        /// <summary>
        /// Gets the address from which the music data is to be loaded into memory.
        /// </summary>
        public ushort LoadAddress { get { return m_loadAddress; } }

        /// <summary>
        /// Gets the initialization routine address.  The NSF player must set the NES running at this routine to initialize music playback on the NES.
        /// </summary>
        public ushort InitAddress { get { return m_initAddress; } }

        /// <summary>
        /// Gets the music routine address.  The NSF player must continually invoke this routine to play music.
        /// </summary>
        public ushort PlayAddress { get { return m_playAddress; } }

        /// <summary>
        /// Gets the total number of songs present in the NSF file.
        /// </summary>
        public byte TotalSongs { get { return m_totalSongs; } }

        /// <summary>
        /// Gets the music routine data from the NSF file.
        /// </summary>
        public byte[] MusicData { get { return m_musicData; } }

        /// <summary>
        /// Initializes a new <see cref="NsfData"/> class.
        /// </summary>
        /// 
        /// <param name="albumName">The name of the music album, or the empty string if unknown</param>
        /// <param name="artistName">The name of the artist, or the empty string if unknown</param>
        /// <param name="copyrightInfo">The copyright informatio for the album, or the empty string if unknown</param>
        /// <param name="totalSongs">The total number of songs on the album</param>
        /// <param name="loadAddress">The memory address to load the music data from</param>
        /// <param name="initAddress">The music initialization code address</param>
        /// <param name="playAddress">The music playback code address</param>
        /// <param name="musicData">The actual uninterpreted music data</param>
        private NsfData( string albumName, string artistName, string copyrightInfo, byte totalSongs, ushort loadAddress, ushort initAddress, ushort playAddress, byte[] musicData )
        {
            m_albumName = albumName;
            m_artistName = artistName;
            m_copyrightInfo = copyrightInfo;
            m_totalSongs = totalSongs;
            m_loadAddress = loadAddress;
            m_initAddress = initAddress;
            m_playAddress = playAddress;
            m_musicData = musicData;
        }

        /// <summary>
        /// Parses an <see cref="NsfData"/> structure out of a Stream.
        /// </summary>
        /// 
        /// <param name="stream">The stream to read the NSF header and data from</param>
        /// <returns>A parsed <see cref="NsfData"/> class</returns>
        /// <exception cref="System.IO.InvalidDataException">The NSF header was missing or invalid.</exception>
        public static NsfData Parse( Stream stream )
        {
            // The 128-byte header must be read in full before any field is checked; a shorter
            // stream is rejected at once.
            // ReadBytes calls Read until the count is reached or the stream ends, so a header that
            // arrives in several chunks is read whole.
            var header = new BinaryReader( stream ).ReadBytes( NsfHeaderSize );
            if( header.Length != NsfHeaderSize )
            {
                throw new InvalidDataException( "The file does not contain a complete NSF header" );
            }

            NsfData data;
            using( var memStream = new MemoryStream( header, false ) )
            {
                var reader = new BinaryReader( memStream );

                // Fields are read in fixed header order from a private copy, so each ReadX call
                // advances to the next field and none may be skipped or reordered.
                var fileSignature = reader.ReadBytes( NsfSignature.Length );
                if( !fileSignature.SequenceEqual( NsfSignature ) )
                {
                    throw new InvalidDataException( "Unexpected file signature.  Is this an NSF file?" );
                }
                var fileVersion = reader.ReadByte();
                if( fileVersion != NsfVersion )
                {
                    throw new InvalidDataException( string.Format( "Unexpected NSF version ({0}).  Expected {1}", fileVersion, NsfVersion ) );
                }
                var totalSongs = reader.ReadByte();
                if( totalSongs == 0 )
                {
                    throw new InvalidDataException( "NSF file contains no songs" );
                }
                var startingSong = reader.ReadByte();
                // Song numbers are one-based, so a starting song of 0 or above the total count is
                // rejected.
                if( startingSong == 0 || startingSong > totalSongs )
                {
                    throw new InvalidDataException( string.Format( "Invalid starting song number ({0})", startingSong ) );
                }
                var loadAddress = reader.ReadUInt16();
                // Init and play addresses are checked against the load address read just before,
                // so both must lie at or after it as well as at or after $8000.
                ValidateAddress( "Load address", loadAddress, PrgBaseAddress );
                var initAddress = reader.ReadUInt16();
                ValidateAddress( "Init address", initAddress, loadAddress );
                var playAddress = reader.ReadUInt16();
                ValidateAddress( "Play address", playAddress, loadAddress );

                var songName = ReadString( reader );
                var artistName = ReadString( reader );
                var copyright = ReadString( reader );

                // The speed and sound-chip fields are read only to keep the reader aligned with
                // later fields; their values are not used.
                var speedNtsc = reader.ReadUInt16();

                // Any nonzero byte in the eight bank values means the tune expects bank switching,
                // which this player cannot provide.
                var bankSwitching = reader.ReadBytes( 8 );
                foreach( var bank in bankSwitching )
                {
                    if( bank != 0 )
                    {
                        throw new InvalidDataException( "NSF uses bank switching, which is unsupported" );
                    }
                }

                var speedPal = reader.ReadUInt16();

                var palNtscByte = reader.ReadByte();
                // Only the value 1 is refused; other values in this byte are accepted.
                if( palNtscByte == 1 )
                {
                    throw new InvalidDataException( "NSF is a PAL tune, which is unsupported" );
                }

                var expSoundFlags = reader.ReadByte();

                // This is the final header byte, which must be zero.
                var footer = reader.ReadByte();
                if( footer != 0 )
                {
                    throw new InvalidDataException( "File has nonzero footer" );
                }

                // Music data is everything after the header. It must fit between the load address
                // and $FFFF; for example 40,000 bytes of data is refused, and at load address $8100
                // more than 0x7F00 bytes is.
                long remainingLength = stream.Length - stream.Position;
                if( remainingLength > 0x10000 - loadAddress )
                {
                    throw new InvalidDataException( "The NSF's music data is too large" );
                }

                // ReadBytes keeps calling Read until all remaining bytes are in.
                var musicData = new BinaryReader( stream ).ReadBytes( (int)remainingLength );

                data = new NsfData( songName, artistName, copyright, totalSongs, loadAddress, initAddress, playAddress, musicData );
            }
            return data;
        }

        private static string ReadString( BinaryReader reader )
        {
            // Each name field is a fixed 32 bytes; the text ends at the first zero byte, so a
            // field with no zero byte is refused and a leading zero gives an empty string.
            var utf8 = reader.ReadBytes( NsfStringLength );
            int nullPos = Array.IndexOf( utf8, (byte)0 ); ;
            if( nullPos < 0 )
            {
                throw new InvalidDataException( "NSF header contains non-null terminated string" );
            }

            return Encoding.ASCII.GetString( utf8, 0, nullPos );
        }

        /// <summary>
        /// Any address below $8000 is refused first, so the load-address message applies only to
        /// addresses between $8000 and the load address.
        /// </summary>
        private static void ValidateAddress( string addressName, ushort address, ushort loadAddress = NsfData.PrgBaseAddress )
        {
            if( address < NsfData.PrgBaseAddress )
            {
                string msg = string.Format( "{0} 0x{1:X4} out of range.  Must be after 0x{2:X4}", addressName, address, NsfData.PrgBaseAddress );
                throw new InvalidDataException( msg );
            }

            if( address < loadAddress )
            {
                string msg = string.Format( "{0} 0x{1:X4} precedes load address 0x{2:X4}", addressName, address, loadAddress );
                throw new InvalidDataException( msg );
            }
        }

        private const int NsfHeaderSize = 128;
        private const int NsfStringLength = 32;
        private const ushort PrgBaseAddress = 0x8000; // PRG data starts at $8000

        private string m_albumName;
        private string m_artistName;
        private string m_copyrightInfo;
        private byte m_totalSongs;
        private ushort m_loadAddress;
        private ushort m_initAddress;
        private ushort m_playAddress;
        private byte[] m_musicData;

        private static readonly byte[] NsfSignature = { 0x4E, 0x45, 0x53, 0x4D, 0x1A }; // NESM EOF
        private const byte NsfVersion = 0x01;
    }
}
