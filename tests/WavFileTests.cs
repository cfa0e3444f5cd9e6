/*
 * Tests the WAV reading path end to end. MakeWav builds a file through WavFile.WriteHeader
 * followed by zeroed samples. RunMain writes those bytes to a temporary file and runs Program.Main
 * on it, capturing standard output and standard error. The tests check the exit code, the printed
 * header line, the progress percentages and the end-of-file error, and the last theory corrupts
 * one byte and calls WavFile.ReadWavHeader directly to check each rejection message.
 */
using System;
using System.IO;
using BtcCommandLineUtility;
using Xunit;

// Every read writes its progress to Console.Error, which the tests of Program.Main swap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BtcCommandLineUtility.Tests {
	public class WavFileTests {
		/// <summary>
		/// The sample data is numSamples * numChannels * (bitDepth &gt;&gt; 3) bytes; 16 bits, 2
		/// channels and 300 samples give 1200 zero bytes.
		/// </summary>
		static byte[] MakeWav(int bitDepth, int numChannels, int numSamples) {
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream);
			WavFile.WriteHeader(writer, bitDepth, numSamples, numChannels, 44100, null);
			writer.Write(new byte[numSamples * numChannels * (bitDepth >> 3)]);
			return stream.ToArray();
		}

		/// <summary>
		/// The finally block restores both console writers and deletes the file, so a throwing Main
		/// cannot leave later tests writing into these StringWriters.
		/// </summary>
		static (int code, string output, string error) RunMain(byte[] file) {
			string path = Path.GetTempFileName();
			var output = new StringWriter();
			var error = new StringWriter();
			TextWriter oldOutput = Console.Out, oldError = Console.Error;
			try {
				File.WriteAllBytes(path, file);
				Console.SetOut(output);
				Console.SetError(error);
				int code = Program.Main(new[] { path });
				return (code, output.ToString(), error.ToString());
			} finally {
				Console.SetOut(oldOutput);
				Console.SetError(oldError);
				File.Delete(path);
			}
		}

		[Theory]
		[InlineData(16, 2, false, "2 channels, 44100 Hz, 16 bits per sample, 300 samples")]	// PCM header
		[InlineData(24, 1, false, "1 channels, 44100 Hz, 24 bits per sample, 300 samples")]	// extensible header
		[InlineData(16, 2, true, "2 channels, 44100 Hz, 16 bits per sample, 300 samples")]
		public void Main_PrintsTheHeaderOfAWrittenFile(int bitDepth, int numChannels, bool oddChunkBeforeData, string expected) {
			var file = MakeWav(bitDepth, numChannels, 300);
			if (oddChunkBeforeData) {
				// A 3-byte chunk and its pad byte go in just before the PCM header's data chunk.
				var chunk = new byte[] { (byte)'L', (byte)'I', (byte)'S', (byte)'T', 3, 0, 0, 0, 1, 2, 3, 0 };
				// The slice at 36 keeps every byte before the data chunk, so the same expected
				// line proves the reader steps over the LIST chunk and its pad byte.
				file = [.. file[..36], .. chunk, .. file[36..]];
			}
			var (code, output, _) = RunMain(file);
			Assert.Equal(0, code);
			Assert.Equal(expected + Environment.NewLine, output);
		}

		[Fact]
		public void Main_WritesEachChangeOfProgressToStandardError() {
			// The 44-byte PCM header of a 1244-byte file ends at 3%.
			var (_, _, error) = RunMain(MakeWav(16, 2, 300));
			// Join's trailing empty string supplies the final newline, and each percentage appears
			// once because the reader prints only when the integer percentage changes.
			Assert.Equal(string.Join(Environment.NewLine, "0%", "1%", "2%", "3%", ""), error);
		}

		[Fact]
		public void Main_FailsTheSizeCheckOnAnEmptyFileAndOnAChunkRunningPastTheEnd() {
			var file = MakeWav(16, 2, 300);
			file[36] = (byte)'x';	// "data" becomes another chunk ...
			file[43] = 1;			// ... whose size runs 16 MB past the end
			foreach (var bytes in new[] { new byte[0], file }) {
				var (code, output, error) = RunMain(bytes);
				Assert.Equal(1, code);
				Assert.Equal("", output);
				// EndsWith allows progress lines printed before the failure, such as the 0% the
				// reader prints when it is built on the nonempty file.
				Assert.EndsWith("Unexpected end of file" + Environment.NewLine, error);
			}
		}

		[Fact]
		public void Main_WithoutAPathFails() {
			Assert.Equal(1, Program.Main(new string[0]));
		}

		[Theory]
		[InlineData(16, 2, 300, 0, 'X', "InvalidWaveformFile")]				// not RIFF
		[InlineData(16, 2, 300, 20, 3, "InvalidWaveformFile")]				// unknown format code
		[InlineData(16, 2, 300, 22, 3, "Invalid number of channels")]
		[InlineData(16, 2, 300, 34, 12, "Unsupported bitsPerSample value")]
		[InlineData(16, 1, 301, 22, 2, "Invalid waveform length.")]		// 602 bytes of 4-byte blocks
		[InlineData(16, 2, 255, 0, 'R', "File is too short")]				// writes "R" over itself
		[InlineData(24, 1, 300, 44, 2, "Unsupported SubFormat value")]
		[InlineData(16, 2, 300, 36, 'x', "InvalidWaveformFile")]				// no data chunk
		public void ReadWavHeader_Rejects(int bitDepth, int numChannels, int numSamples, int offset, int value, string message) {
			// For 16 bits, 1 channel and 301 samples the data is 602 bytes, and writing 'R' at
			// offset 0 leaves the header unchanged, so that case fails on the sample count alone.
			var file = MakeWav(bitDepth, numChannels, numSamples);
			file[offset] = (byte)value;
			var reader = ProgressTrackingBinaryReaderTests.Reader(file);
			// Assert.Throws requires the exact type, so an exception derived from Exception would
			// fail these cases.
			var e = Assert.Throws<Exception>(() => WavFile.ReadWavHeader(reader));
			Assert.Equal(message, e.Message);
		}
	}
}
