/*
 * Converts a bitmap into the data for one full background screen: up to 256 8x8 tiles in two
 * bitplanes, a 960-byte name table, a 64-byte attribute table and four 4-byte palettes, plus a
 * preview bitmap rebuilt from that data. The constructor letterboxes the input to 256x240 and
 * calls Convert. Convert maps every pixel to a palette index in CIELAB space, with or without
 * dithering, and picks three-colour palettes. It assigns one palette to each 16x16 area through
 * the attribute table and encodes each tile as 2-bit indices. It then keeps the 256
 * highest-scoring tiles from an eigendecomposition and points each screen tile at its nearest kept
 * tile. The Write methods serialise the fields that Convert fills.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using MathNet.Numerics.LinearAlgebra.Single;
using MathNet.Numerics.LinearAlgebra.Factorization;
using System.Drawing;
using System.IO;
using MathNet.Numerics.LinearAlgebra;

namespace Transform
{
	public class NesImage : IDisposable
	{
		private const int NesScreenWidth  = 256;
		private const int NesScreenHeight = 240;

		private const int NesTileDims     =  8;
		/// <summary>
		/// The screen is 32x30 tiles of 8x8 pixels, so there are 960 tiles and name-table entries.
		/// </summary>
		private const int NesTileWidth    = 32;
		private const int NesTileHeight   = 30;

		/// <summary>
		/// Each attribute byte covers a 32x32-pixel area (4x4 tiles), giving an 8x8 grid of 64
		/// bytes.
		/// </summary>
		private const int NesAttributeEntriesX = 8;
		private const int NesAttributeEntriesY = 8;
		private const int NesAttributeEntryDims = 32;

		/// <summary>
		/// Used only as the 16-pixel side of each per-area rectangle in the adaptive branch of
		/// Convert.
		/// </summary>
		private const int NesPaletteColors = 16;

		/// <summary>
		/// A 64-bit set where bit i allows entry i of a colour array to be chosen in
		/// FindClosestPaletteColor.
		/// </summary>
		private const ulong NesPaletteMask = 0x1fff1fff1fff9fff;

		/// <summary>
		/// 64 fixed colours; a byte in the quantised image, or in a packed palette, is an index
		/// into this array.
		/// </summary>
		private static readonly Color[] NesPalette = {
			Color.FromArgb(0xff, 124, 124, 124),
			Color.FromArgb(0xff, 0, 0, 252),
			Color.FromArgb(0xff, 0, 0, 188),
			Color.FromArgb(0xff, 68, 40, 188),
			Color.FromArgb(0xff, 148, 0, 132),
			Color.FromArgb(0xff, 168, 0, 32),
			Color.FromArgb(0xff, 168, 16, 0),
			Color.FromArgb(0xff, 136, 20, 0),
			Color.FromArgb(0xff, 80, 48, 0),
			Color.FromArgb(0xff, 0, 120, 0),
			Color.FromArgb(0xff, 0, 104, 0),
			Color.FromArgb(0xff, 0, 88, 0),
			Color.FromArgb(0xff, 0, 64, 88),
			Color.FromArgb(0xff, 0, 0, 0),
			Color.FromArgb(0xff, 0, 0, 0),
			Color.FromArgb(0xff, 0, 0, 0),

			Color.FromArgb(0xff, 188, 188, 188),
			Color.FromArgb(0xff, 0, 120, 248),
			Color.FromArgb(0xff, 0, 88, 248),
			Color.FromArgb(0xff, 104, 68, 252),
			Color.FromArgb(0xff, 216, 0, 204),
			Color.FromArgb(0xff, 228, 0, 88),
			Color.FromArgb(0xff, 248, 56, 0),
			Color.FromArgb(0xff, 228, 92, 16),
			Color.FromArgb(0xff, 172, 124, 0),
			Color.FromArgb(0xff, 0, 184, 0),
			Color.FromArgb(0xff, 0, 168, 0),
			Color.FromArgb(0xff, 0, 168, 68),
			Color.FromArgb(0xff, 0, 136, 136),
			Color.FromArgb(0xff, 0, 0, 0),
			Color.FromArgb(0xff, 0, 0, 0),
			Color.FromArgb(0xff, 0, 0, 0),

			Color.FromArgb(0xff, 248, 248, 248),
			Color.FromArgb(0xff, 60, 188, 252),
			Color.FromArgb(0xff, 104, 136, 252),
			Color.FromArgb(0xff, 152, 120, 248),
			Color.FromArgb(0xff, 248, 120, 248),
			Color.FromArgb(0xff, 248, 88, 152),
			Color.FromArgb(0xff, 248, 120, 88),
			Color.FromArgb(0xff, 252, 160, 68),
			Color.FromArgb(0xff, 248, 184, 0),
			Color.FromArgb(0xff, 184, 248, 24),
			Color.FromArgb(0xff, 88, 216, 84),
			Color.FromArgb(0xff, 88, 248, 152),
			Color.FromArgb(0xff, 0, 232, 216),
			Color.FromArgb(0xff, 120, 120, 120),
			Color.FromArgb(0xff, 0, 0, 0),
			Color.FromArgb(0xff, 0, 0, 0),

			Color.FromArgb(0xff, 252, 252, 252),
			Color.FromArgb(0xff, 164, 228, 252),
			Color.FromArgb(0xff, 184, 184, 248),
			Color.FromArgb(0xff, 216, 184, 248),
			Color.FromArgb(0xff, 248, 184, 248),
			Color.FromArgb(0xff, 248, 164, 192),
			Color.FromArgb(0xff, 240, 208, 176),
			Color.FromArgb(0xff, 252, 224, 168),
			Color.FromArgb(0xff, 248, 216, 120),
			Color.FromArgb(0xff, 216, 248, 120),
			Color.FromArgb(0xff, 184, 248, 184),
			Color.FromArgb(0xff, 184, 248, 216),
			Color.FromArgb(0xff, 0, 252, 252),
			Color.FromArgb(0xff, 248, 216, 248),
			Color.FromArgb(0xff, 0, 0, 0),
			Color.FromArgb(0xff, 0, 0, 0),
		};

		/// <summary>
		/// Same order as NesPalette, so a colour index works in both arrays; it is filled once by
		/// the static constructor.
		/// </summary>
		private static readonly LabColor[] NesPaletteLab;

		static NesImage()
		{
			NesPaletteLab = new LabColor[NesPalette.Length];

			for (int i = 0; i < NesPalette.Length; i++)
			{
				NesPaletteLab[i] = new LabColor(NesPalette[i]);
			}
		}

		/// <summary>
		/// A CIELAB colour; distances between colours are measured here rather than in RGB.
		/// </summary>
		private struct LabColor
		{
			internal float L;
			internal float a;
			internal float b;

			public override string ToString()
			{
				return String.Format("L: {0} a*: {1} b*: {2}", L, a, b);
			}

			/// <summary>
			/// Add, subtract and scale exist so dithering can spread a scaled error vector onto
			/// neighbouring pixels.
			/// </summary>
			public static LabColor operator+(LabColor a, LabColor b)
			{
				LabColor rv;

				rv.L = a.L+b.L;
				rv.a = a.a+b.a;
				rv.b = a.b+b.b;

				return rv;
			}

			public static LabColor operator-(LabColor a, LabColor b)
			{
				LabColor rv;

				rv.L = a.L-b.L;
				rv.a = a.a-b.a;
				rv.b = a.b-b.b;

				return rv;
			}

			public static LabColor operator*(LabColor a, float b)
			{
				LabColor rv;

				rv.L = a.L*b;
				rv.a = a.a*b;
				rv.b = a.b*b;

				return rv;
			}

			/// <summary>
			/// Exact float comparison, so two colours match only when all three components are
			/// bit-equal values.
			/// </summary>
			public static bool operator==(LabColor a, LabColor b)
			{
				return a.L == b.L && a.a == b.a && a.b == b.b;
			}

			public static bool operator!=(LabColor a, LabColor b)
			{
				return !(a == b);
			}

			public override int GetHashCode()
			{
				return L.GetHashCode()^a.GetHashCode()^b.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if (!(obj is LabColor))
				{
					return false;
				}

				return this == (LabColor)obj;
			}

			/// <summary>
			/// sRGB to CIE XYZ (D65) to CIELAB, with alpha ignored; for example, white
			/// (255,255,255) gives X,Y,Z close to 95.05,100,108.88, each ratio close to 1, and so L
			/// about 100 with a and b about 0.
			/// </summary>
			public LabColor(Color color)
			{
				float r = color.R / 255.0f;
				float g = color.G / 255.0f;
				float b = color.B / 255.0f;

				// The sRGB transfer curve is undone; values at or below 0.04045 use the linear
				// segment instead of the power curve.
				r = (r > 0.04045f) ?
						(float)Math.Pow(((r + 0.055f) / 1.055f), 2.4f) :
						(r / 12.92f);

				g = (g > 0.04045f) ?
						(float)Math.Pow(((g + 0.055f) / 1.055f), 2.4f) :
						(g / 12.92f);

				b = (b > 0.04045f) ?
						(float)Math.Pow(((b + 0.055f) / 1.055f), 2.4f) :
						(b / 12.92f);

				r = r * 100.0f;
				g = g * 100.0f;
				b = b * 100.0f;

				// Linear RGB to XYZ with the sRGB/D65 matrix, already scaled by 100.
				float X = r * 0.4124f + g * 0.3576f + b * 0.1805f;
				float Y = r * 0.2126f + g * 0.7152f + b * 0.0722f;
				float Z = r * 0.0193f + g * 0.1192f + b * 0.9505f;

				X = X / 95.047f;	// Observer = 2°, Illuminant = D65
				Y = Y / 100.000f;
				Z = Z / 108.883f;

				// The CIELAB f function: cube root above 0.008856, otherwise a line whose offset
				// 0.13793103 is 16/116, so black gives L = 116*16/116 - 16 = 0.
				X = (X > 0.008856f) ?
						(float)Math.Pow(X, (1.0 / 3.0)) :
						(7.787f * X + 0.13793103f);

				Y = (Y > 0.008856f) ?
						(float)Math.Pow(Y, (1.0 / 3.0)) :
						(7.787f * Y + 0.13793103f);

				Z = (Z > 0.008856f) ?
						(float)Math.Pow(Z, (1.0 / 3.0)) :
						(7.787f * Z + 0.13793103f);

				L = (116.0f * Y) - 16.0f;
				a = 500.0f * (X - Y);
				this.b = 200.0f * (Y - Z);
			}
		}

		/// <summary>
		/// One 8x8 tile stored as 64 row-major pixel values in the range 0 to 3.
		/// </summary>
		private class Tile
		{
			internal byte[] Indices;

			/// <summary>
			/// XORs the running sum of the indices after each pixel, so equal tiles hash equally
			/// and the hash depends on pixel order as well as content.
			/// </summary>
			public override int GetHashCode()
			{
				int hash = 0;
				int sum = 0;

				for (int i = 0; i < Indices.Length; i++)
				{
					sum += Indices[i];

					hash ^= sum.GetHashCode();
				}

				return hash;
			}

			/// <summary>
			/// Compares pixel by pixel and assumes both tiles hold the same number of indices.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (!(obj is Tile))
				{
					return false;
				}

				Tile rhs = (Tile)obj;

				for (int i = 0; i < Indices.Length; i++)
				{
					if (Indices[i] != rhs.Indices[i])
					{
						return false;
					}
				}

				return true;
			}

			/// <summary>
			/// Rounds each of the 64 values after clamping it to 0..3; for example, -0.4 gives 0,
			/// 2.6 gives 3 and 7 gives 3.
			/// </summary>
			public Tile(Vector<float> luminance)
			{
				Indices = new byte[8 * 8];

				for (int i = 0; i < Indices.Length; i++)
				{
					byte rv = (byte)Math.Round(Math.Max(0, Math.Min(luminance[i], 3)));

					Indices[i] = rv;
				}
			}

			/// <summary>
			/// Writes the 16-byte two-bitplane form: eight bytes holding bit 0 of each row, then
			/// eight bytes holding bit 1.
			/// </summary>
			public void Write(Stream stream)
			{
				for (int i = 0; i < Indices.Length; i += 8)
				{
					byte bits0 = 0;

					for (int j = 0; j < 8; j++)
					{
						if ((Indices[i + j]&1) != 0)
						{
							// Subtraction binds tighter than the shift, so pixel j sets bit 7-j
							// and the leftmost pixel lands in the top bit.
							bits0 |= (byte)(1 << 7 - j);
						}
					}

					stream.WriteByte(bits0);
				}

				for (int i = 0; i < Indices.Length; i += 8)
				{
					byte bits1 = 0;

					for (int j = 0; j < 8; j++)
					{
						if ((Indices[i + j]&2) != 0)
						{
							bits1 |= (byte)(1 << 7 - j);
						}
					}

					stream.WriteByte(bits1);
				}
			}

			/// <summary>
			/// Reads the 8x8 block at (screenX, screenY) from the 256-wide index image and maps
			/// each pixel to the nearest of the three Lab colours in the chosen palette.
			/// </summary>
			public Tile(byte[] sourceImage, int screenX, int screenY, LabColor[] palette)
			{
				Indices = new byte[64];

				int i = 0;

				int lastscan = screenY * NesScreenWidth + 8 * NesScreenWidth;

				for (int scan = screenY * NesScreenWidth; scan != lastscan; scan += NesScreenWidth)
				{
					int beginScan = scan + screenX;
					int endScan = beginScan + NesTileDims;

					for (int x = beginScan; x != endScan; x++)
					{
						byte pixel = sourceImage[x];
						LabColor labPixel = NesPaletteLab[pixel];

						LabColor delta;
						// Adding 1 gives values 1..3, leaving value 0 for the first byte of the
						// packed palette, which is index 15 (black).
						Indices[i++] = (byte)(1+FindClosestPaletteColor(labPixel, palette, NesPaletteMask, out delta));
					}
				}
			}
		}

		/// <summary>
		/// m_source is a clone of the input bitmap; m_preview is rebuilt from the encoded tables by
		/// Convert.
		/// </summary>
		private bool     m_dithered;
		private Bitmap   m_source;
		private Bitmap   m_preview;

		/// <summary>
		/// After Convert these hold 256 tiles, 960 name bytes, 64 attribute bytes and four packed
		/// palettes.
		/// </summary>
		private Tile[]   m_patternTable;
		private byte[]   m_nameTable;
		private byte[]   m_attributeTable;
		private uint[]   m_palette;

		public bool Dithered
		{
			get
			{
				return m_dithered;
			}
		}

		public Bitmap Source
		{
			get
			{
				return m_source;
			}
		}

		public Bitmap Preview
		{
			get
			{
				return m_preview;
			}
		}

		/// <summary>
		/// Input of exactly 256x240 is converted directly. Any other size is scaled to fit with its
		/// aspect ratio kept, centred on black.
		/// </summary>
		public NesImage(Bitmap bitmap, bool dither)
		{
			m_source   = (Bitmap)bitmap.Clone();
			m_dithered = dither;

			if (bitmap.Width == NesScreenWidth && bitmap.Height == NesScreenHeight)
			{
				Convert(bitmap, dither, false);
			}
			else
			{
				// For example, 320x240 gives scales 0.8 and 1.0, so scale 0.8, a 256x192 image and
				// y offset 24.
				float wScale = (float)NesScreenWidth / bitmap.Width;
				float hScale = (float)NesScreenHeight / bitmap.Height;

				float scale = Math.Min(wScale, hScale);

				float width = bitmap.Width * scale;
				float height = bitmap.Height * scale;

				float x = (NesScreenWidth - width) * 0.5f;
				float y = (NesScreenHeight - height) * 0.5f;

				// Both the temporary bitmap and its Graphics are disposed once Convert has read
				// the pixels.
				using (Bitmap stretched = new Bitmap(NesScreenWidth, NesScreenHeight))
				{
					using (Graphics graphics = Graphics.FromImage(stretched))
					{
						graphics.Clear(Color.Black);
						graphics.DrawImage(bitmap, new RectangleF(x, y, width, height), new RectangleF(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel);
					}

					Convert(stretched, dither, false);
				}
			}
		}

		/// <summary>
		/// Disposes the two bitmaps this object holds; the tables are plain arrays.
		/// </summary>
		public void Dispose()
		{
			m_source.Dispose();
			m_preview.Dispose();
		}

		/// <summary>
		/// Writes 960 name bytes followed by 64 attribute bytes, 1024 bytes in all.
		/// </summary>
		public void WriteNamData(Stream stream)
		{
			stream.Write(m_nameTable, 0, m_nameTable.Length);
			stream.Write(m_attributeTable, 0, m_attributeTable.Length);
		}

		/// <summary>
		/// Writes the 256 tiles twice; at 16 bytes per tile that is 4096 bytes per pass and 8192 in
		/// total.
		/// </summary>
		public void WriteChrData(Stream stream)
		{
			for (int i = 0; i < 2; i++)
			{
				foreach (Tile tile in m_patternTable)
				{
					tile.Write(stream);
				}
			}
		}

		/// <summary>
		/// BinaryWriter writes each uint little-endian, so each palette comes out as index 15
		/// followed by its three colours from darkest to lightest. The four palettes are written
		/// twice, 32 bytes in all.
		/// </summary>
		public void WritePalData(Stream stream)
		{
			BinaryWriter writer = new BinaryWriter(stream);

			for (int i = 0; i < 2; i++)
			{
				foreach (uint c in m_palette)
				{
					writer.Write(c);
				}
			}
		}

		/// <summary>
		/// The steps must run in this order: the attribute table has to exist before tiles can be
		/// encoded, and the tile subset has to exist before the name table and preview.
		/// </summary>
		private void Convert(Bitmap bitmap, bool dither, bool adaptiveColor)
		{
			LabColor[] labBitmap = ConvertToLab(bitmap);
			byte[] nesBitmap;
			if (dither)
			{
				nesBitmap = FloydSteinbergDitherToNesPalette(labBitmap, NesPaletteMask);
			}
			else
			{
				nesBitmap = QuantizeToNesPalette(labBitmap, NesPaletteMask);
			}

			// Holds one three-colour mask for each 16x16-pixel area, as a 16x16 grid read row by
			// row by BuildPalette.
			ulong[] bestPalettes = new ulong[NesScreenWidth];

			if (adaptiveColor)
			{
				int index = 0;

				// Adaptive path: area (x, y) starts at pixel (16x, 16y) and gets its own three
				// most frequent colours.
				for (int y = 0; y < NesTileWidth / 2; y++)
				{
					for (int x = 0; x < NesTileWidth / 2; x++)
					{
						int rectX = (x * NesTileWidth) / 2;
						int rectY = (y * NesTileWidth) / 2;

						bestPalettes[index++] = CondensePalette(nesBitmap, new Rectangle(rectX, rectY, NesPaletteColors, NesPaletteColors), 3);
					}
				}
			}
			else
			{
				// Shared path: the three most frequent colours of the whole screen, copied into
				// every area.
				ulong bestPalette = CondensePalette(nesBitmap, new Rectangle(0, 0, NesScreenWidth, NesScreenHeight), 3);

				for (int i = 0; i < bestPalettes.Length; i++)
				{
					bestPalettes[i] = bestPalette;
				}
			}

			LabColor[][] paletteColors;
			BuildPalette(bestPalettes, out m_palette, out paletteColors, out m_attributeTable);

			// 256*240/64 = 960 tiles, filled row by row to match name-table order.
			Tile[] tiles = new Tile[NesScreenWidth * NesScreenHeight / (NesTileDims * NesTileDims)];

			int outIndex = 0;
			for (int tileY = 0; tileY < 30; tileY++)
			{
				for (int tileX = 0; tileX < 32; tileX++)
				{
					int index;
					int shift;
					GetAttributeIndex(tileX, tileY, out index, out shift);

					// Picks this tile's 2-bit palette number out of its attribute byte; see
					// GetAttributeIndex.
					int paletteIndex = (m_attributeTable[index] >> shift) & 3;

					LabColor[] palette = paletteColors[paletteIndex];

					tiles[outIndex++] = new Tile(nesBitmap, tileX * NesTileDims, tileY * NesTileDims, palette);
				}
			}

			// The encoded tiles are reduced to 256 patterns, and each screen tile is then mapped
			// to the nearest of those patterns.
			m_patternTable = SelectTileSubset(tiles).ToArray();
			m_nameTable = PopulateNameTable(m_patternTable, tiles);
			m_preview = NesDataToBitmap(m_palette, m_patternTable, m_attributeTable, m_nameTable);
		}

		/// <summary>
		/// Decodes the tables back into pixels so the preview shows what the encoded data produces.
		/// </summary>
		private static unsafe Bitmap NesDataToBitmap(uint[] palette, Tile[] patternTable, byte[] attributeTable, byte[] nameTable)
		{
			int[] nesBitmap = new int[NesScreenWidth * NesScreenHeight];

			int nameIndex = 0;

			for (int tileY = 0; tileY < NesTileHeight; tileY++)
			{
				for (int tileX = 0; tileX < NesTileWidth; tileX++)
				{
					int attribIndex;
					int attribShift;
					GetAttributeIndex(tileX, tileY, out attribIndex, out attribShift);

					int paletteIndex = (attributeTable[attribIndex] >> attribShift) & 3;

					uint paletteMask = palette[paletteIndex];

					int tableIndex = nameTable[nameIndex];

					Tile tile = patternTable[tableIndex];

					int tileIndex = 0;

					for (int y = tileY * NesTileDims * NesScreenWidth, lastScan = y + NesTileDims * NesScreenWidth; y != lastScan; y += NesScreenWidth)
					{
						int x = y + tileX * NesTileDims;
						int lastX = x + NesTileDims;

						while (x != lastX)
						{
							byte pixel = tile.Indices[tileIndex];
							// Pixel value p selects byte p of the packed palette; for example, p =
							// 2 shifts by 16 and yields the middle-lightness colour, and p = 0
							// yields index 15.
							int shift = pixel * 8;

							byte color = (byte)(paletteMask >> shift);

							nesBitmap[x] = NesPalette[color].ToArgb();

							x++;
							tileIndex++;
						}
					}

					nameIndex++;
				}
			}

			// The Bitmap built on the pinned array does not own that memory, so a copy is returned
			// that stays valid after the array is unpinned.
			fixed (int* ptr = &nesBitmap[0])
			{
				using (Bitmap rv = new Bitmap(NesScreenWidth, NesScreenHeight, NesScreenWidth * 4, PixelFormat.Format32bppArgb, (IntPtr)ptr))
				{
					return new Bitmap(rv);
				}
			}
		}

		/// <summary>
		/// For each of the 960 tiles, finds the kept pattern with the smallest sum of squared index
		/// differences; on a tie the lower pattern index wins.
		/// </summary>
		private static byte[] PopulateNameTable(Tile[] tileSet, Tile[] bestTiles)
		{
			byte[] nameTable = new byte[NesTileWidth * NesTileHeight];

			for (int i = 0; i < nameTable.Length; i++)
			{
				Tile best = bestTiles[i];

				int currIndex = -1;
				int currVal = Int32.MaxValue;

				for (int tileIndex = 0; tileIndex < tileSet.Length; tileIndex++)
				{
					Tile tile = tileSet[tileIndex];

					int difference = 0;

					for (int j = 0; j < tile.Indices.Length; j++)
					{
						int dist = tile.Indices[j] - best.Indices[j];

						difference += dist*dist;
					}

					if (difference < currVal)
					{
						currVal = difference;
						currIndex = tileIndex;
					}
				}

				nameTable[i] = (byte)(currIndex);
			}

			return nameTable;
		}

		/// <summary>
		/// Scores tiles by principal components: the tiles are centred on the mean tile and
		/// projected onto the eigenvectors of their 64x64 scatter matrix. The absolute coordinates
		/// are weighted by normalised eigenvalues, and the 256 highest scores are kept.
		/// </summary>
		private static IEnumerable<Tile> SelectTileSubset(Tile[] tiles)
		{
			Vector<float> avgTile = new DenseVector(8 * 8);

			foreach (Tile tile in tiles)
			{
				for (int i = 0; i < avgTile.Count; i++)
				{
					int value = tile.Indices[i];

					avgTile[i] += value;
				}
			}

			float scalar = 1.0f / tiles.Length;

			for (int i = 0; i < avgTile.Count; i++)
			{
				avgTile[i] *= scalar;
			}

			// A has one column per tile and one row per pixel, so A times its transpose is 64x64
			// whatever the tile count.
			Matrix<float> A = new DenseMatrix(avgTile.Count, tiles.Length);

			for (int i = 0; i < tiles.Length; i++)
			{
				for (int j = 0; j < avgTile.Count; j++)
				{
					int val = tiles[i].Indices[j];

					float val2 = val - avgTile[j];

					A[j, i] = val2;
				}
			}

			Matrix<float> At = A.Transpose();

			Matrix<float> AAt = A.Multiply(At);

			Evd<float> eigenDecomposition = AAt.Evd();

			Matrix<float> U = eigenDecomposition.EigenVectors;
			Vector<float> S = eigenDecomposition.D.Diagonal();

			// Normalize(1) divides by the sum of absolute eigenvalues, so the weights sum to 1 and
			// components with more variance count for more.
			Vector<float> weightingFactors = S.Normalize(1);

			Matrix<float> Ut_A = U.TransposeThisAndMultiply(A);

			float[] weights = new float[tiles.Length];

			for (int i = 0; i < weights.Length; i++)
			{
				Vector<float> vec = Ut_A.Column(i);

				for (int j = 0; j < vec.Count; j++)
				{
					vec[j] = (float)Math.Abs(vec[j]);
				}

				// A tile's score is the weighted sum of how far it lies from the mean along each
				// component, so unusual tiles rank higher.
				float sum = vec.DotProduct(weightingFactors);

				weights[i] = sum;
			}

			// Needs at least 256 tiles; Convert always passes 960.
			int[] indices = Enumerable.Range(0, tiles.Length).OrderByDescending(index => weights[index]).ToArray();
			Tile[] results = new Tile[NesScreenWidth];

			for (int i = 0; i < results.Length; i++)
			{
				int index = indices[i];

				results[i] = tiles[index];
			}

			return results;
		}

		/// <summary>
		/// Keeps the four most frequent area masks as hardware palettes, repeating the last one
		/// when fewer are distinct. Each 16x16 area is then given the closest of those four in the
		/// attribute table.
		/// </summary>
		private static void BuildPalette(ulong[] bestPalettes, out uint[] palette, out LabColor[][] paletteColors, out byte[] attributeTable)
		{
			Dictionary<ulong, int> paletteFrequencies = new Dictionary<ulong, int>();

			foreach (ulong paletteMask in bestPalettes)
			{
				if (!paletteFrequencies.ContainsKey(paletteMask))
				{
					paletteFrequencies[paletteMask] = 1;
				}
				else
				{
					paletteFrequencies[paletteMask] += 1;
				}
			}

			ulong[] palettes = paletteFrequencies.Keys.OrderByDescending(key => paletteFrequencies[key]).ToArray();

			palette = new uint[4];
			paletteColors = new LabColor[4][];

			for (int i = 0; i < palette.Length; i++)
			{
				// For example, with only one distinct mask, all four palettes become that mask.
				ulong mask = palettes[Math.Min(i, palettes.Length - 1)];

				ConvertMaskToPalette(mask, out palette[i], out paletteColors[i]);
			}

			attributeTable = new byte[64];

			int index = 0;

			for (int y = 0; y < 8; y++)
			{
				for (int x = 0; x < 8; x++)
				{
					for (int i = 0; i < 4; i++)
					{
						int sx = i & 1;
						int sy = (i & 2) >> 1;

						// Maps attribute byte (x, y) and quadrant (sx, sy) to the 16-wide area
						// grid; for example, x = 1, y = 0, sx = 1, sy = 1 gives (0+1)*16 + (2+1) =
						// 19.
						int outIndex = (y * 2 + sy) * 8 * 2 + (x * 2 + sx);

						ulong mask = bestPalettes[outIndex];

						uint pal;
						LabColor[] cols;

						ConvertMaskToPalette(mask, out pal, out cols);

						float minError = Single.MaxValue;
						int minPalette = -1;

						for (int j = 0; j < palette.Length; j++)
						{
							// An exact match is taken at once; otherwise the palette with the
							// smallest summed squared Lab error over the area's three colours
							// wins.
							if (palette[j] == pal)
							{
								minPalette = j;

								break;
							}

							float palError = 0.0f;
							LabColor[] paletteCols = paletteColors[j];

							foreach (LabColor col in cols)
							{
								LabColor delta;

								FindClosestPaletteColor(col, paletteCols, NesPaletteMask, out delta);

								palError += delta.L*delta.L+delta.a*delta.a+delta.b*delta.b;
							}

							if (palError < minError)
							{
								minError = palError;
								minPalette = j;
							}
						}

						// Quadrant order is top-left, top-right, bottom-left, bottom-right in bits
						// 0-1, 2-3, 4-5 and 6-7; the byte starts at zero, so OR is enough.
						int shift = 2 * (sx + (sy << 1));

						attributeTable[index] |= (byte)(minPalette << shift);
					}

					index++;
				}
			}
		}

		/// <summary>
		/// Builds a histogram of colour indices inside bounds and sets the bits of the maxColors
		/// most common ones.
		/// </summary>
		private static ulong CondensePalette(byte[] nesPalette, Rectangle bounds, int maxColors)
		{
			int[] histogram = new int[NesPalette.Length];

			// Rows are clipped to the screen height, so a rectangle that runs past the bottom only
			// counts the rows on screen.
			for (int y = bounds.Y * NesScreenWidth, lastScan = Math.Min(NesScreenHeight * NesScreenWidth, y + bounds.Height * NesScreenWidth); y < lastScan; y += NesScreenWidth)
			{
				for (int x = y + bounds.X, lastX = x + bounds.Width; x < lastX; x++)
				{
					byte nesByte = nesPalette[x];

					histogram[nesByte]++;
				}
			}

			int[] range = Enumerable.Range(0, NesPalette.Length).ToArray();

			// The sort is stable, so when fewer than maxColors colours occur, the lowest-numbered
			// unused indices fill the remaining bits.
			int[] indices = range.OrderByDescending(index => histogram[index]).ToArray();

			ulong rv = 0;

			for (int i = 0; i < maxColors; i++)
			{
				rv |= ((ulong)1 << indices[i]);
			}

			return rv;
		}

		/// <summary>
		/// Nearest allowed colour per pixel with no error diffusion.
		/// </summary>
		private static byte[] QuantizeToNesPalette(LabColor[] labBitmap, ulong paletteMask)
		{
			byte[] rv = new byte[NesScreenWidth * NesScreenHeight];

			for (int i = 0; i < labBitmap.Length; i++)
			{
				LabColor delta;

				rv[i] = FindClosestPaletteColor(labBitmap[i], NesPaletteLab, paletteMask, out delta);
			}

			return rv;
		}

		/// <summary>
		/// Expands an index image to a 256x240 ARGB bitmap, copied for the same pinned-memory
		/// reason as NesDataToBitmap.
		/// </summary>
		private static unsafe Bitmap NesPaletteToBitmap(byte[] nesBitmap)
		{
			int[] rgbBitmap = new int[NesScreenWidth * NesScreenHeight];

			for (int i = 0; i < nesBitmap.Length; i++)
			{
				rgbBitmap[i] = NesPalette[nesBitmap[i]].ToArgb();
			}

			fixed (int* ptr = &rgbBitmap[0])
			{
				using (Bitmap rv = new Bitmap(NesScreenWidth, NesScreenHeight, NesScreenWidth * 4, PixelFormat.Format32bppArgb, (IntPtr)ptr))
				{
					return new Bitmap(rv);
				}
			}
		}

		/// <summary>
		/// Floyd-Steinberg error diffusion in Lab space, scanning rows left to right; it changes
		/// labBitmap in place as the error is spread.
		/// </summary>
		private static byte[] FloydSteinbergDitherToNesPalette(LabColor[] labBitmap, ulong paletteMask)
		{
			byte[] nesBitmap = new byte[NesScreenWidth * NesScreenHeight];

			int pixel = 0;

			for (int y = 0; y < NesScreenHeight; y++)
			{
				for (int x = 0; x < NesScreenWidth; x++)
				{
					LabColor labColor = labBitmap[pixel];

					LabColor delta;

					byte nesColor = FindClosestPaletteColor(labColor, NesPaletteLab, paletteMask, out delta);

					nesBitmap[pixel] = nesColor;

					// The 7/16 (right), 3/16 (below-left), 5/16 (below) and 1/16 (below-right)
					// shares are added only where those neighbours exist, so error at the edges is
					// partly dropped.
					if (x != NesScreenWidth - 1)
					{
						labBitmap[pixel + 1] += delta * (7.0f / 16);
					}

					if (y != NesScreenHeight - 1)
					{
						if (x != 0)
						{
							labBitmap[pixel - 1 + NesScreenWidth] += delta * (3.0f / 16);
						}

						labBitmap[pixel + NesScreenWidth] += delta * (5.0f / 16);

						if (x != NesScreenWidth - 1)
						{
							labBitmap[pixel + 1 + NesScreenWidth] += delta * (1.0f / 16);
						}
					}

					pixel++;
				}
			}

			return nesBitmap;
		}

		// Will search through the specified palette for the closest color
		// based on Delta-E difference.

		private static byte FindClosestPaletteColor(LabColor source, LabColor[] palette, ulong paletteMask, out LabColor delta)
		{
			delta.L = delta.a = delta.b = 0.0f;

			// If the mask allows no entry, 255 is returned with a zero delta.
			byte rv = 255;
			float closest = Single.MaxValue;

			for (int i = 0; i < palette.Length; i++)
			{
				if (((1L << i) & (long)paletteMask) != 0)
				{
					LabColor ls = palette[i];

					float deltaL = ls.L - source.L; // Lightness deltas
					float deltaA = ls.a - source.a; // Green/Red deltas
					float deltaB = ls.b - source.b; // Blue/Yellow deltas

					float diff = deltaL * deltaL + deltaA * deltaA + deltaB * deltaB;

					// Squared distance is compared, and a strict less-than keeps the earlier index
					// on a tie.
					if (diff < closest)
					{
						rv = (byte)i;
						closest = diff;
						// Delta is source minus chosen colour, the error that dithering spreads.
						delta.L = -deltaL;
						delta.a = -deltaA;
						delta.b = -deltaB;
					}
				}
			}

			return rv;
		}

		/// <summary>
		/// Reads the first 256x240 pixels as 32-bit ARGB, so the bitmap must be at least that
		/// large.
		/// </summary>
		private static LabColor[] ConvertToLab(Bitmap bitmap)
		{
			LabColor[] rv = new LabColor[NesScreenWidth * NesScreenHeight];

			BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

			int index = 0;

			// Stride is in bytes and may include padding, so rows advance by stride/4 ints rather
			// than by the width.
			int stride = data.Stride / 4;
			unsafe
			{
				int* sscan = (int*)data.Scan0;
				int* slast = sscan + NesScreenHeight * stride;

				while (sscan != slast)
				{
					int* sptr = sscan;
					int* eptr = sscan + NesScreenWidth;

					while (sptr != eptr)
					{
						Color color = Color.FromArgb(*sptr);

						rv[index++] = new LabColor(color);

						sptr++;
					}

					sscan += stride;
				}
			}

			bitmap.UnlockBits(data);

			return rv;
		}

		/// <summary>
		/// Finds the attribute byte and bit shift for a tile; for example, tile (5,6) gives entry
		/// (1,1), index 9, and quadrant (0,1), shift 4.
		/// </summary>
		private static void GetAttributeIndex(int tileX, int tileY, out int tableIndex, out int groupShift)
		{
			int attributeEntryX = tileX / 4;
			int attributeEntryY = tileY / 4;

			int offsetX = (tileX / 2) & 1;
			int offsetY = (tileY / 2) & 1;

			tableIndex = attributeEntryY * NesAttributeEntriesX + attributeEntryX;
			groupShift = (offsetX | (offsetY << 1)) * 2;
		}

		/// <summary>
		/// Turns a three-bit colour mask into a packed palette, with byte 0 set to 15 and bytes 1-3
		/// holding the colours sorted by lightness, plus their Lab values in the same order.
		/// </summary>
		private static void ConvertMaskToPalette(ulong paletteMask, out uint palette, out LabColor[] colors)
		{
			palette = 15;

			colors = new LabColor[3];

			int bitIndex = 0;
			int arrayIndex = 0;

			byte[] candidates = new byte[3];

			// Masks from CondensePalette have exactly three bits set, which fills the three
			// candidate slots.
			while (bitIndex < 64 && arrayIndex < 32)
			{
				ulong mask = 1UL << bitIndex;

				if ((mask & paletteMask) != 0)
				{
					candidates[arrayIndex++] = (byte)bitIndex;
				}

				bitIndex++;
			}

			byte[] sorted = candidates.OrderBy(index => NesPaletteLab[index].L).ToArray();

			// For example, colours 13, 0 and 32 (black, grey, near white) pack as 15 | 13<<8 |
			// 0<<16 | 32<<24 = 0x20000D0F.
			palette |= (uint)sorted[0] << 8;
			palette |= (uint)sorted[1] << 16;
			palette |= (uint)sorted[2] << 24;

			colors[0] = NesPaletteLab[sorted[0]];
			colors[1] = NesPaletteLab[sorted[1]];
			colors[2] = NesPaletteLab[sorted[2]];
		}
	}
}
