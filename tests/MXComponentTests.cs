using ActUtlType64Lib;
using AuroraPLC;
using Xunit;

namespace AuroraMXComponent.Tests
{
    // One class, so that the stand-in's static Open queue is never shared by tests running at once.
    public class MXComponentTests
    {
        private static PLCNetwork Connected()
        {
            PLCNetwork plc = new MXComponent();
            plc.SetInitParams(1);
            Assert.True(plc.OpenToPLC());
            return plc;
        }

        [Fact]
        public void ConnectReopenAndClose()
        {
            PLCNetwork plc = Connected();
            // A second OpenToPLC on a link that is already open still reports true.
            Assert.True(plc.OpenToPLC());
            Assert.True(plc.CloseToPLC());
        }

        [Fact]
        public void OpenRetriesOnlyOnItsOneCode()
        {
            PLCNetwork plc = new MXComponent();
            ActUtlType64Class.OpenCodes.Enqueue(0x0180840B);
            Assert.True(plc.OpenToPLC());

            plc = new MXComponent();
            ActUtlType64Class.OpenCodes.Enqueue(0x01808001);
            ActUtlType64Class.OpenCodes.Enqueue(0);
            Assert.False(plc.OpenToPLC());
            // One code left means Open ran only once, so 0x01808001 got no retry.
            Assert.Single(ActUtlType64Class.OpenCodes);
            // Clears the unused 0 so that no later Open in this class dequeues it.
            ActUtlType64Class.OpenCodes.Clear();
        }

        [Fact]
        public void WordBlockReadsBackAsWritten()
        {
            PLCNetwork plc = Connected();
            short[] words = { 1, -2, 300 };
            short[] read = new short[3];
            Assert.True(plc.SendToPLC("D100", 3, ref words));
            Assert.True(plc.ReceiveFromPLC("D100", 3, ref read));
            Assert.Equal(words, read);
        }

        [Fact]
        public void BitRelaysAreShiftedIntoWordAlignedBlocks()
        {
            PLCNetwork plc = Connected();
            short[] words = { 0x1234, 0x0ABC };
            short[] read = new short[2];
            Assert.True(plc.SendToPLC("M35", 2, ref words));
            Assert.True(plc.SetDevice2("M38", 1));
            Assert.True(plc.ReceiveFromPLC("M35", 2, ref read));
            // M38 is bit 3 of the block that starts at M35, so 0x1234 becomes 0x123C.
            Assert.Equal(new short[] { 0x123C, 0x0ABC }, read);
            Assert.True(plc.ReceiveFromPLC("M32", 2, ref read));
            // Read from M32, every bit moves up three places: 0x123C becomes 0x91E0 and 0x0ABC
            // becomes 0x55E0, with no bit carried from the first word into the second.
            Assert.Equal(new short[] { unchecked((short)0x91E0), 0x55E0 }, read);

            // M99 reads M99..M114 out of two aligned words; the write keeps M97 and M115.
            short[] one = { 0 };
            Assert.True(plc.SetDevice2("M97", 1));
            Assert.True(plc.SetDevice2("M114", 1));
            Assert.True(plc.SetDevice2("M115", 1));
            Assert.True(plc.ReceiveFromPLC("M99", 1, ref one));
            // Of the three relays set, only M114 lies in the window, at bit 15.
            Assert.Equal(unchecked((short)0x8000), one[0]);
            one[0] = -1;
            Assert.True(plc.SendToPLC("M99", 1, ref one));
            Assert.True(plc.ReceiveFromPLC("M96", 2, ref read));
            // In the first word, M97 gives bit 1 and M99 to M111 give bits 3 to 15; in the second,
            // M112 to M115 give the low four bits.
            Assert.Equal(new short[] { unchecked((short)0xFFFA), 0x000F }, read);
        }

        [Fact]
        public void GuardedReadOnlyWhileConnected()
        {
            PLCNetwork plc = Connected();
            short[] words = { 7, 8 };
            short[] read = new short[2];
            plc.SendToPLC("D200", 2, ref words);
            Assert.True(plc.ReceiveDeviceBlock2FromPLC("D200", 2, ref read));
            Assert.Equal(words, read);
            plc.CloseToPLC();
            Assert.False(plc.ReceiveDeviceBlock2FromPLC("D200", 2, ref read));
        }

        [Fact]
        public void FailuresReturnFalse()
        {
            PLCNetwork plc = Connected();
            short[] words = { 1 };
            Assert.False(plc.SetDevice2("", 1));
            plc.Terminate();
            // After Terminate even OpenToPLC fails, so this instance does not reconnect.
            Assert.False(plc.OpenToPLC());
            Assert.False(plc.CloseToPLC());
            Assert.False(plc.SendToPLC("D100", 1, ref words));
            Assert.False(plc.ReceiveFromPLC("D100", 1, ref words));
            Assert.False(plc.SetDevice2("D100", 1));
        }
    }
}
