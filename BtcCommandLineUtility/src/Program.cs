/*
 * Reads the header of the single WAV file named on the command line and prints its channel count,
 * sample rate, bit depth and length in samples.
 */
using System;
using System.IO;

namespace BtcCommandLineUtility {
	public class Program {
		public static int Main(string[] args) {
			if (args.Length != 1) {
				Console.Error.WriteLine("Usage: BtcCommandLineUtility <file.wav>");
				return 1;
			}

			// Any exception, including File.OpenRead failing on a missing file, prints only its
			// message and exits with 1.
			try {
				using (var stream = File.OpenRead(args[0])) {
					var info = WavFile.ReadWavHeader(new ProgressTrackingBinaryReader(new BinaryReader(stream)));
					Console.WriteLine(info.NumChs + " channels, " + info.SampleRate + " Hz, " + info.BitsPerSample + " bits per sample, " + info.DurationInSamples + " samples");
				}
			} catch (Exception e) {
				Console.Error.WriteLine(e.Message);
				return 1;
			}
			return 0;
		}
	}
}
