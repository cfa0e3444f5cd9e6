/*
 * Wraps a BinaryReader so that SkipBytes and each read except RandomAccessRead first checks the
 * request against the bytes left, throwing EndOfStreamException before anything is consumed. After
 * the read it reports progress as a whole percentage on standard error. The stream length is
 * cached once at construction, and all checks and percentages use that value.
 */
using System;
using System.IO;

namespace BtcCommandLineUtility {
	public class ProgressTrackingBinaryReader { 
		readonly BinaryReader reader;
		readonly long streamLength;
		int shownPercent = -1;

	    public ProgressTrackingBinaryReader(BinaryReader reader) { 
			this.reader = reader;
			this.streamLength = reader.BaseStream.Length;
			UpdateProgress();
		}

		public byte[] ReadBytes(int count) { 
			CheckSafeToRead(count);
			byte[] result = reader.ReadBytes(count);
			UpdateProgress();
			return result;
		 }

		private void CheckSafeToRead(long count) { 
			// Length is the value cached at construction. For example, a length of 100 at position
			// 98 rejects a 4-byte read, since 4 > 2.
			if (count > streamLength - reader.BaseStream.Position) { 
				throw new EndOfStreamException("Unexpected end of file");
			}
		}


		private void UpdateProgress() { 
			// An empty stream has no percentage; its first read fails the size check.
			if (streamLength == 0) { 
				return;
			}
			// Prints only when the whole percentage changes; for example, position 512 of 2048
			// gives 25. Because shownPercent starts at -1, the first call on a non-empty stream
			// prints.
			int percent = (int)(reader.BaseStream.Position * 100 / streamLength);
			if (percent != shownPercent) { 
				shownPercent = percent;
				Console.Error.WriteLine(percent + "%");
			}
		}

		public bool IsAtEnd { 
			get { return reader.BaseStream.Position >= streamLength; }
		}


		public int ReadInt32() { 
			CheckSafeToRead(4);
			int result = reader.ReadInt32();
			UpdateProgress();
			return result;
		}

		public double ReadDouble() { 
			CheckSafeToRead(8);
			double result = reader.ReadDouble();
			UpdateProgress();
			return result;
		}
		public char ReadChar() { 
			CheckSafeToRead(2);
			char result = reader.ReadChar();
			UpdateProgress();
			return result;
		}

		public char[] ReadChars(int length) { 
			CheckSafeToRead(length*2);
			var result = reader.ReadChars(length);
			UpdateProgress();
			return result;
		}

		/// <summary>
		/// Moves the position only, after the size check, so it cannot go past the end.
		/// </summary>
		public void SkipBytes(long count) { 
			CheckSafeToRead(count);
			reader.BaseStream.Position += count;
			UpdateProgress();
		}

		public short ReadInt16() { 
			CheckSafeToRead(2);
			short result = reader.ReadInt16();
			UpdateProgress();
			return result;
		}

		public long Position { 
			get { return reader.BaseStream.Position; }
		}
		
		public long StreamLength { 
			get { return streamLength; }
		}

		public byte ReadByte() { 
			CheckSafeToRead(1);
			byte result = reader.ReadByte();
			UpdateProgress();
			return result;
		}

		public void BackUpBytes(int count) { 
			reader.BaseStream.Position -= count;
		}

		/// <summary>
		/// Reads without the size check or a progress update, and restores the previous position
		/// even if the read throws, so sequential reading resumes where it was.
		/// </summary>
		public byte[] RandomAccessRead(long position, int count) { 
			long original = reader.BaseStream.Position;
			try { 
			reader.BaseStream.Position = position;
			return reader.ReadBytes(count);
			} finally { 
				reader.BaseStream.Position = original;
			}
		}

		public int ReadBigEndianInt32() {
            // SWAP_ENDIAN_32(unsign char a,a[0],a[1],a[2],a[3]) ((a[3] << 24) | (a[2] << 16) | (a[1] << 8) | a[0])
			uint value = (uint)ReadInt32();
			return (int)((value << 24) | ((value & 0xff00) << 8) | ((value & 0xff0000) >> 8) | (value >> 24));

        }

	}
}
