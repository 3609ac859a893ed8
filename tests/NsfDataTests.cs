/*
 * Builds NSF files in memory and checks that NsfData.Parse reads the header fields and music
 * bytes, including from a stream that returns short reads. It also checks that Parse rejects
 * corrupted or wrongly sized files with an InvalidDataException whose message names the problem.
 * MakeNsf is shared with RomProjectTests.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Transform.Tests
{
    public class NsfDataTests
    {
        /// <summary>
        /// A header as the NSF format lays it out, followed by the given music bytes.
        /// </summary>
        internal static byte[] MakeNsf( byte totalSongs, ushort load, ushort init, ushort play, byte[] music )
        {
            // The header is 128 bytes and the music follows it directly; unset bytes stay zero.
            var nsf = new byte[128 + music.Length];
            // C# \x takes up to four hex digits, so adding hex-like characters right after \x1A
            // would change this byte.
            Encoding.ASCII.GetBytes( "NESM\x1A" ).CopyTo( nsf, 0 );
            // Offset 5 holds the version, 6 the song count and 7 the starting song, which is
            // 1-based.
            nsf[5] = 1;
            nsf[6] = totalSongs;
            nsf[7] = 1;
            // BitConverter writes in host byte order, which is little-endian on the usual hosts
            // and so matches how the header stores addresses.
            BitConverter.GetBytes( load ).CopyTo( nsf, 8 );
            BitConverter.GetBytes( init ).CopyTo( nsf, 10 );
            BitConverter.GetBytes( play ).CopyTo( nsf, 12 );
            // The name fields are 32 bytes wide (0x2E - 0x0E), and the zero fill leaves each
            // string null terminated.
            Encoding.ASCII.GetBytes( "Album" ).CopyTo( nsf, 0x0E );
            Encoding.ASCII.GetBytes( "Artist" ).CopyTo( nsf, 0x2E );
            music.CopyTo( nsf, 128 );
            return nsf;
        }

        [Fact]
        public void ParseReadsHeaderAndMusic()
        {
            // In 6502 code this is LDA #$00 then RTS at $8002, with a second RTS at $8003 serving
            // as the play routine.
            var music = new byte[] { 0xA9, 0x00, 0x60, 0x60 };
            var nsf = MakeNsf( 3, 0x8000, 0x8000, 0x8003, music );
            var data = NsfData.Parse( new MemoryStream( nsf ) );

            Assert.Equal( "Album", data.AlbumName );
            Assert.Equal( "Artist", data.ArtistName );
            Assert.Equal( 0x8000, data.LoadAddress );
            Assert.Equal( 0x8000, data.InitAddress );
            Assert.Equal( 0x8003, data.PlayAddress );
            Assert.Equal( 3, data.TotalSongs );
            Assert.Equal( music, data.MusicData );

            // Buffered and network streams may return fewer bytes from a Read than were asked for.
            Assert.Equal( music, NsfData.Parse( new ShortReadStream( nsf ) ).MusicData );
        }

        /// <summary>
        /// Every Read returns at most 3 bytes, so Parse only gets the whole file if it keeps
        /// reading until it has enough.
        /// </summary>
        private class ShortReadStream : MemoryStream
        {
            public ShortReadStream( byte[] data ) : base( data ) { }

            public override int Read( byte[] buffer, int offset, int count )
            {
                return base.Read( buffer, offset, Math.Min( count, 3 ) );
            }
        }

        /// <summary>
        /// Each row fills count bytes from offset with value, then optionally resizes the file. For
        /// example, offset 9 set to 0x81 makes the load address 0x8100 while init stays 0x8000.
        /// Writing 0x4E at offset 0 leaves the signature as it was, so those rows test only the
        /// file length.
        /// </summary>
        [Theory]
        [InlineData( 0, 0x4D, 1, 0, "signature" )]
        [InlineData( 5, 2, 1, 0, "version" )]
        [InlineData( 6, 0, 1, 0, "no songs" )]
        [InlineData( 7, 4, 1, 0, "starting song" )]
        [InlineData( 9, 0x7F, 1, 0, "Load address 0x7F00 out of range" )]
        [InlineData( 9, 0x81, 1, 0, "Init address 0x8000 precedes load address" )]
        [InlineData( 0x77, 1, 1, 0, "bank switching" )]
        [InlineData( 0x7A, 1, 1, 0, "PAL" )]
        [InlineData( 0x2E, 0x41, 32, 0, "non-null terminated" )]
        [InlineData( 0x7C, 1, 1, 0, "footer" )]
        [InlineData( 0, 0x4E, 1, 128 + 0x8001, "too large" )]
        [InlineData( 0, 0x4E, 1, 127, "complete NSF header" )]
        public void ParseRefusesInvalidFiles( int offset, int value, int count, int fileLength, string message )
        {
            var nsf = MakeNsf( 3, 0x8000, 0x8000, 0x8003, new byte[4] );
            for( int i = offset; i < offset + count; i++ )
            {
                nsf[i] = (byte)value;
            }
            // A length of 0 keeps the built file. Array.Resize pads a longer file with zeros, and
            // a length of 128 + 0x8001 carries more than 32 KB of music.
            if( fileLength > 0 )
            {
                Array.Resize( ref nsf, fileLength );
            }

            var e = Assert.Throws<InvalidDataException>( () => NsfData.Parse( new MemoryStream( nsf ) ) );
            Assert.Contains( message, e.Message );
        }
    }
}
