/*
 * Builds EE31 reply frames byte by byte and feeds them to the protocol's private decoder through
 * reflection. It checks that ACK and NAK frames yield their payload and bus address, and that a
 * bad checksum or a reply to another command is rejected as Invalid.
 */
using System.Reflection;
using QuaviTra.CommProt;
using Xunit;
using static QuaviTra.CommProt.CommProtEE31;

namespace QuaviTra.CommProt.Tests
{
    /// <summary>
    /// Reply frames as CommProtEE31 decodes them: [addrLo addrHi] cmd len ack payload sum8.
    /// </summary>
    public class EE31FrameTests
    {
        /// <summary>
        /// len counts the ack byte plus the payload, and sum8 is the sum of all earlier bytes
        /// truncated to a byte. Example: Frame(5, 0x33, 0x15, 0xFE) gives 05 00 33 02 15 FE, which
        /// sums to 333, so sum8 is 0x4D.
        /// </summary>
        private static byte[] Frame(int busAddr, byte cmd, byte ack, params byte[] payload)
        {
            var frame = new List<byte> { (byte)busAddr, (byte)(busAddr >> 8), cmd, (byte)(1 + payload.Length), ack };
            frame.AddRange(payload);
            frame.Add((byte)frame.Sum(b => b));
            return frame.ToArray();
        }

        private static EE31Result Decode(byte[] buffer, byte cmd, out byte[] response, out int busAddr)
        {
            // The lookup matches the exact parameter list, including the out parameters. If the
            // decoder's signature changes, GetMethod returns null and Invoke then throws.
            MethodInfo decode = typeof(CommProtEE31).GetMethod("TryDecodeEE31Frame", BindingFlags.NonPublic | BindingFlags.Instance,
                new[] { typeof(byte[]), typeof(byte), typeof(bool), typeof(byte[]).MakeByRefType(), typeof(int).MakeByRefType(), typeof(byte[]).MakeByRefType() });
            object[] args = { buffer, cmd, false, null, null, null };
            var result = (EE31Result)decode.Invoke(new CommProtEE31(), args);
            response = (byte[])args[3];
            // Invoke writes the out values back into args. The pattern check falls back to 0 when
            // args[4] does not hold an int.
            busAddr = args[4] is int addr ? addr : 0;
            return result;
        }

        [Fact]
        public void AckFrameYieldsPayloadAndBusAddress()
        {
            var result = Decode(Frame(0x0123, 0x64, 0x06, 0x01, 0x02, 0x03), 0x64, out byte[] response, out int busAddr);

            Assert.Equal(EE31Result.ACK, result);
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, response);
            Assert.Equal(0x0123, busAddr);
        }

        [Fact]
        public void NakFrameYieldsErrorCode()
        {
            var result = Decode(Frame(5, 0x33, 0x15, 0xFE), 0x33, out byte[] response, out _);

            Assert.Equal(EE31Result.NAK, result);
            Assert.Equal(new byte[] { 0xFE }, response);
        }

        [Theory]
        [InlineData(0x64, true)]   // right command, checksum off by one
        [InlineData(0x61, false)]  // reply to another command
        public void FrameWithWrongChecksumOrCommandIsRejected(byte expectedCmd, bool breakChecksum)
        {
            byte[] frame = Frame(1, 0x64, 0x06, 0x02, 0x05);
            if (breakChecksum)
                frame[frame.Length - 1]++;

            Assert.Equal(EE31Result.Invalid, Decode(frame, expectedCmd, out _, out _));
        }
    }
}
