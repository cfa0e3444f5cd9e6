/*
 * Unit tests for the reader wrapper: the byte order of big-endian reads, and a random-access read
 * that leaves the stream position unchanged.
 */
using System.IO;
using BtcCommandLineUtility;
using Xunit;

namespace BtcCommandLineUtility.Tests {
	public class ProgressTrackingBinaryReaderTests {
		internal static ProgressTrackingBinaryReader Reader(params byte[] bytes) {
			return new ProgressTrackingBinaryReader(new BinaryReader(new MemoryStream(bytes)));
		}

		[Fact]
		public void ReadBigEndianInt32_ReversesTheBytes() {
			Assert.Equal(0x12345678, Reader(0x12, 0x34, 0x56, 0x78).ReadBigEndianInt32());
		}

		[Fact]
		public void RandomAccessRead_LeavesThePositionWhereItWas() {
			var reader = Reader(1, 2, 3, 4);
			reader.ReadByte();
			Assert.Equal(new byte[] { 3, 4 }, reader.RandomAccessRead(2, 2));
			// One byte was consumed before the random read, so the position must still be 1
			// afterward.
			Assert.Equal(1, reader.Position);
		}
	}
}
