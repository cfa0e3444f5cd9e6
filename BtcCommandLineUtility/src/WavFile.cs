/*
 * Reads and writes RIFF WAVE headers for PCM audio. ReadWavHeader checks the RIFF and WAVE ids,
 * uses FindChunk to reach the fmt chunk, and dispatches on the format code to the plain or
 * extensible parser. Each parser accepts one or two channels at 8, 16 or 24 bits, skips the rest
 * of fmt, finds the data chunk and turns its byte size into a frame count. The reader is left just
 * past the data size field, at the first sample byte. WriteHeader writes the matching layout,
 * plain PCM up to 16 bits and extensible above, and stops after the data size.
 */
using System;
using System.IO;
using System.Text;


namespace BtcCommandLineUtility {
	/// <summary>
	/// Holds the result of header parsing. DurationInSamples counts frames, one sample per channel,
	/// so 4000 bytes of stereo 16-bit data give 1000.
	/// </summary>
	internal class WavHdrInfo { 
		public readonly int NumChs;
		public readonly int SampleRate;
		public readonly short BitsPerSample;
		public readonly int DurationInSamples;

		public WavHdrInfo(int numChs, int sampleRate, short bitsPerSample, int durationInSamples) { 
			NumChs = numChs;
			DurationInSamples = durationInSamples;
			BitsPerSample = bitsPerSample;
			SampleRate = sampleRate;
		}
	}


	public static class WavFile {
		internal const int minimumLengthInSamples = 256;
		

		internal const ushort FORMAT_CODE_PCM = 1;
		internal const ushort FORMAT_CODE_EXTENSIBLE = 0xFFFE;


		internal static WavHdrInfo ReadWavHeader(ProgressTrackingBinaryReader reader) { 
			if (ReadId(reader) != "RIFF") { 
				throw new Exception("InvalidWaveformFile");
			} 
			
			int riffSize = reader.ReadInt32();

			if (ReadId(reader) != "WAVE") { 
				throw new Exception("InvalidWaveformFile");
			} 

			FindChunk(reader, "fmt ");
			int fmtSize = reader.ReadInt32();
			// Read as unsigned so that the extensible code 0xFFFE matches its ushort constant
			// instead of becoming -2.
			var formatCode = (ushort)reader.ReadInt16();


			switch(formatCode) { 
				case FORMAT_CODE_PCM:
					return ParsePcmWaveHeader(reader, fmtSize);

				case FORMAT_CODE_EXTENSIBLE:
					return ParseExtensibleWaveHeader(reader, fmtSize);

				default:
					throw new Exception("InvalidWaveformFile");
			}

		}

		private static WavHdrInfo ParsePcmWaveHeader(ProgressTrackingBinaryReader reader, int chunkDataSize) {
			if (chunkDataSize < 16) { 
				throw new Exception("InvalidWaveformFile");
			}

			var numCh = reader.ReadInt16();
			if (numCh != 1 && numCh != 2) { 
				throw new Exception("Invalid number of channels");
			}

			var sampleRate = reader.ReadInt32();
			var avgBytesPerSec = reader.ReadInt32();
			var blockAlign = reader.ReadInt16();
			var bitsPerSample = reader.ReadInt16();

			if (bitsPerSample != 8 && bitsPerSample != 16 && bitsPerSample != 24) { 
				throw new Exception("Unsupported bitsPerSample value");
			}
						
			// Rounds bits up to whole bytes: 8, 16 and 24 give 1, 2 and 3, so 16-bit stereo has a
			// 4-byte block.
			int bytesPerSample = (bitsPerSample + 7) >> 3;				
			int blockSize = numCh * bytesPerSample;

			// Brings the reader past the fmt body and its pad byte, if any, so the chunk search
			// starts at the next chunk id.
			reader.SkipBytes(chunkDataSize - 16 + (chunkDataSize & 1));				// any extra bytes defined in the fmt

			
			FindChunk(reader, "data");

			int numBytes = reader.ReadInt32();
			// A data size of 4002 with a 4-byte block is rejected, while 4000 passes and gives
			// 1000 frames.
			if (numBytes < 0 || numBytes % blockSize != 0) { 
				throw new Exception("Invalid waveform length.");
			}

			int numSamples = numBytes / blockSize;
			if (numSamples < minimumLengthInSamples) { 
				throw new Exception("File is too short");
			}

			return new WavHdrInfo(numCh, sampleRate, (short)(bytesPerSample*8), numSamples);
		}


		private static WavHdrInfo ParseExtensibleWaveHeader(ProgressTrackingBinaryReader reader, int chunkDataSize) {
			if (chunkDataSize < 40) { 
				throw new Exception("InvalidWaveformFile");
			}

			var numCh = reader.ReadInt16();
			if (numCh != 1 && numCh != 2) { 
				throw new Exception("Invalid number of channels");
			}

			var sampleRate = reader.ReadInt32();
			var dwAvgBytesPerSec = reader.ReadInt32();
			var blockAlign = reader.ReadInt16();
			var bitsPerSample = reader.ReadInt16();

			if (bitsPerSample != 8 && bitsPerSample != 16 && bitsPerSample != 24) { 
				throw new Exception("Unsupported bitsPerSample value");
			}

			// 24 bits gives 3 bytes, so stereo makes a 6-byte block.
			int bytesPerSample = bitsPerSample >> 3;
			int blockSize = numCh * bytesPerSample;

			// The 40-byte minimum covers 16 base bytes, these 8 and the 16-byte SubFormat.
			reader.SkipBytes(8);				// skip cbSize, wValidBitsPerSample, dwChannelMask

			var subFormat = reader.ReadBytes(16);
			// Only the first byte of the SubFormat GUID is compared; a value of 1 matches the PCM
			// subtype that WriteHeader writes.
			if (subFormat[0] != 1) { 
				throw new Exception("Unsupported SubFormat value");
			}
			reader.SkipBytes(chunkDataSize - 40 + (chunkDataSize & 1));	// any extra fmt bytes and the pad byte


			FindChunk(reader, "data");

			int numBytes = reader.ReadInt32();
			if (numBytes < 0 || numBytes % blockSize != 0) { 
				throw new Exception("Invalid waveform length.");
			}

			int numSamples = numBytes / blockSize;
			if (numSamples < minimumLengthInSamples) { 
				throw new Exception("File is too short");
			}

			return new WavHdrInfo(numCh, sampleRate, bitsPerSample, numSamples);
		}





		/// <summary>
		/// Reads chunk ids in order from the current position and returns with the reader at the
		/// matched chunk's size field. If the end of the stream comes first, it throws.
		/// </summary>
		private static void FindChunk(ProgressTrackingBinaryReader reader, string chunkType) {
			while(!reader.IsAtEnd) { 
				if (ReadId(reader) == chunkType) { 
					return;
				}
				// The size is read as unsigned so a value above int.MaxValue fails the size check
				// rather than moving backward; an odd size is followed by a pad byte.
				var size = (uint)reader.ReadInt32();
				reader.SkipBytes(size + (size & 1L));
			}
			
			throw new Exception("InvalidWaveformFile");				
		}


		/// <summary>
		/// Turns four raw bytes into ASCII text. Bytes above 127 decode as '?', so such ids never
		/// match a wanted chunk name.
		/// </summary>
		private static string ReadId(ProgressTrackingBinaryReader reader) { 
			return Encoding.ASCII.GetString(reader.ReadBytes(4));
		}

		/// <summary>
		/// bytesInFmtChunk also counts the 8-byte chunk header, so it becomes 24 for plain PCM or
		/// 48 for extensible. The size field written is then 16 or 40, the minimums the parsers
		/// demand.
		/// </summary>
		public static int WriteHeader(BinaryWriter bw, int bitDepth, int numSamples, int numChannels, int sampleRate, double[] analogScalingFactors) { 

			uint bytesInFmtChunk = 8;
			ushort fmt;


			if (bitDepth <= 16) {
				// simple PCM header
				fmt = FORMAT_CODE_PCM;
				bytesInFmtChunk += 16;
			} else {
				fmt = FORMAT_CODE_EXTENSIBLE;
				bytesInFmtChunk += 40;
			}



			var bytesPerSample = bitDepth >> 3;
			uint bytesForData = (uint)(numSamples * numChannels * bytesPerSample);
			uint paddingForData = bytesForData & 1;			// pad to 16-bit alignment
			uint bytesInDataChunk = 8u + bytesForData + paddingForData;
			// Counts 'WAVE', the whole fmt chunk and the data chunk with its pad; 1000 stereo
			// 16-bit frames give 4 + 24 + 4008 = 4036.
			uint riffChunkSize = 4 + bytesInFmtChunk + bytesInDataChunk;				

			bw.Write(Encoding.ASCII.GetBytes("RIFF"));
			bw.Write(riffChunkSize);
			
			bw.Write(Encoding.ASCII.GetBytes("WAVE"));

			bw.Write(Encoding.ASCII.GetBytes("fmt "));
			bw.Write(bytesInFmtChunk - 8);
			bw.Write(fmt);
			bw.Write((ushort)numChannels);
			bw.Write((uint)sampleRate);
			bw.Write((uint)(sampleRate*numChannels*bytesPerSample));
			bw.Write((ushort)(bytesPerSample*numChannels));
			bw.Write((ushort)bitDepth);

			if (fmt == FORMAT_CODE_EXTENSIBLE) {
				// The value 22 covers the valid-bits field, the 4-byte mask and the 16-byte GUID
				// that follow.
				bw.Write((ushort)22);							// cbSize
				bw.Write((ushort)bitDepth);
				bw.Write(numChannels == 1 ? 0 : 0x3);			// channel mask = spkr_front_center for mono, 0x3 for stereo
				// KSDATAFORMAT_SUBTYPE_PCM = {1,0x000,0x00100,{0x80,0,0,0xAA,0,0x38,0x9b,0x71}}
				var guid = new byte[] {1,0,0,0,0,0,16,0,0x80,0,0,0xAA,0,0x38,0x9b,0x71};	
				bw.Write(guid);

			}

			bw.Write(Encoding.ASCII.GetBytes("data"));
			bw.Write(bytesForData);

			// Returns the offset of the data size field just written, which is 40 for a plain PCM
			// header written from offset 0.
			return (int)(bw.BaseStream.Position-4);
		}


		
	}
}
