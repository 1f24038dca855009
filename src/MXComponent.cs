using ActUtlType64Lib;
using Aurora.Api;
using AuroraPLC;
using System;
using System.Linq;
using System.Threading;

namespace AuroraMXComponent
{
    public class MXComponent : PLCNetwork
    {
        private readonly Logger Log = new Logger("PLC MXComponent");

        private ActUtlType64Class _actUtlType;
        private const int _success = 0;
        private bool IsConnected = false;

        public MXComponent()
        {
            _actUtlType = new ActUtlType64Class();
        }

        public override void SetInitParams(int logicalStationNo)
        {
            _actUtlType.ActLogicalStationNumber = logicalStationNo;
        }

        public override bool OpenToPLC()
        {
            try
            {
                if (IsConnected)
                {
                    int retClose = _actUtlType.Close();
                    // The state counts as connected until Close reports success.
                    IsConnected = !retClose.Equals(_success);
                    Log.I($"Close: 0x{retClose:x8} [Hex]", nameof(OpenToPLC));

                    // Wait for 500ms after closing before attempting to reopen.
                    Thread.Sleep(500);
                }

                int retOpen = _actUtlType.Open();
                IsConnected = retOpen.Equals(_success);
                Log.I($"Open: 0x{retOpen:x8} [Hex]", nameof(OpenToPLC));

                if (!IsConnected)
                {
                    // Only this specific Open error code gets one more attempt. Any other failure
                    // code is returned at once.
                    if (retOpen == unchecked((int)0x180840B))
                    {
                        // Retry connection after wait 500ms
                        Thread.Sleep(500);
                        retOpen = _actUtlType.Open();
                        IsConnected = retOpen.Equals(_success);
                        Log.I($"Open: 2nd trial: 0x{retOpen:x8} [Hex]", nameof(OpenToPLC));
                    }
                }

                return IsConnected;
            }
            catch (Exception ex)
            {
                Log.E("Exception from Open: " + ex.Message, nameof(OpenToPLC));
                IsConnected = false;
            }

            return false;
        }

        public override bool CloseToPLC()
        {
            try
            {
                int retClose = _actUtlType.Close();
                IsConnected = !retClose.Equals(_success);
                Log.I($"Close: 0x{retClose:x8} [Hex]", nameof(CloseToPLC));

                // Wait for 500ms after closing before attempting to reopen.
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                Log.E("Exception from Close: " + ex.Message, nameof(CloseToPLC));
                IsConnected = false;

                return false;
            }

            return !IsConnected;
        }

        public override void Terminate()
        {
            // After this call, every method that uses _actUtlType fails. The block and device
            // methods catch the resulting exception and return false.
            _actUtlType = null;
            Log.I("_actUtlType = null", nameof(Terminate));
        }

        public override bool ReceiveFromPLC(in string devLabel, int readByteSize, ref short[] readData)
        {
            // The value starts at -1 so that an exception counts as failure, because -1 is never
            // equal to _success.
            int ret = -1;
            try
            {
                int offset = 0;
                // Any label that contains "M" and has a number after its first character is
                // treated as a bit relay. Other labels are passed to the block call as they are.
                if (devLabel.Contains("M") &&
                    int.TryParse(devLabel.Substring(1), out int label))
                {
                    // Bit-relay reads start at the nearest lower multiple of 16 and shift into
                    // place, e.g. M35 reads from M32 with shiftOffset 3.
                    int label16 = (label / 16) * 16;
                    int shiftOffset = label % 16;

                    string byLabel = $"M{label16}";
                    // The temporary buffer is one word longer than readData, so readByteSize must
                    // not exceed readData's length. With a nonzero shift the requested relays reach
                    // into one more word, which is read as well.
                    short[] rData = new short[readData.Count() + 1];
                    ret = _actUtlType.ReadDeviceBlock2(byLabel, readByteSize + (shiftOffset == 0 ? 0 : 1), out rData[offset]);

                    for (int i = 0; i < readData.Count(); i++)
                    {
                        // Masking to 0xFFFF stops sign extension, so the right shift brings in
                        // zeros rather than copies of bit 15.
                        int data = rData[i] & 0xFFFF;
                        int nextData = rData[i + 1] & 0xFFFF;
                        // Each output word takes the upper (16 - shiftOffset) bits of its own
                        // word plus the low shiftOffset bits of the next word. With shift 3,
                        // bits 3..15 of rData[i] and bits 0..2 of rData[i+1] make readData[i].
                        // When shiftOffset is 0 nothing is borrowed, so an aligned label copies
                        // the words unchanged.
                        int sum = ((nextData & ((1 << shiftOffset) - 1)) << (16 - shiftOffset)) | (data >> shiftOffset);
                        readData[i] = (short)(sum & 0xFFFF);
                    }
                }
                else
                {
                    ret = _actUtlType.ReadDeviceBlock2(devLabel, readByteSize, out readData[offset]);
                }
            }
            catch (Exception ex)
            {
                Log.E("Exception (ReadDeviceBlock2): " + ex.Message, nameof(ReceiveFromPLC));
            }

            return ret.Equals(_success);
        }

        public override bool SendToPLC(in string devLabel, int writeSize, ref short[] writeData)
        {
            int ret = -1;
            try
            {
                int offset = 0;
                if (devLabel.Contains("M") &&
                    int.TryParse(devLabel.Substring(1), out int label))
                {
                    int label16 = (label / 16) * 16;
                    int shiftOffset = label % 16;

                    string byLabel = $"M{label16}";
                    short[] rData = new short[writeData.Count() + 1];
                    // With a nonzero shift the aligned words are read first, so that the relays
                    // from M{label16} up to the requested start and those past its end keep
                    // their values.
                    int mask = (1 << shiftOffset) - 1;
                    if (shiftOffset != 0 &&
                        !_actUtlType.ReadDeviceBlock2(byLabel, writeSize + 1, out rData[offset]).Equals(_success))
                        return false;

                    for (int i = 0; i < writeData.Count(); i++)
                    {
                        // Writing goes the other way: each word moves up by shiftOffset, and the
                        // bits pushed out go into the next word's low bits.
                        int data = (writeData[i] << shiftOffset) & 0xFFFF;
                        if (i == 0)
                        {
                            // The first word keeps the low shiftOffset bits that were read.
                            rData[i] = (short)((rData[i] & mask) | data);
                        }
                        else
                        {
                            int beforeData = writeData[i - 1] & 0xFFFF;
                            // When shiftOffset is 0, shifting right by 16 gives 0, so an aligned
                            // label copies the words unchanged.
                            int res = (((beforeData >> (16 - shiftOffset)) & 0xFFFF) | data);
                            rData[i] = (short)(res & 0xFFFF);
                        }
                    }

                    // The bits pushed out of the last word go into the low bits of the word after it.
                    int last = writeData.Count();
                    rData[last] = (short)((rData[last] & ~mask) | ((writeData[last - 1] & 0xFFFF) >> (16 - shiftOffset)));
                    ret = _actUtlType.WriteDeviceBlock2(byLabel, writeSize + (shiftOffset == 0 ? 0 : 1), ref rData[offset]);
                }
                else
                {
                    ret = _actUtlType.WriteDeviceBlock2(devLabel, writeSize, ref writeData[offset]);
                }
            }
            catch (Exception ex)
            {
                Log.E("Exception (WriteDeviceBlock2): " + ex.Message, nameof(SendToPLC));
            }

            return ret.Equals(_success);
        }

        public override bool ReceiveDeviceBlock2FromPLC(in string szDevice, int readSize, ref short[] readData)
        {
            // This entry point does not reach the device unless the last Open or Close left the
            // state connected. ReceiveFromPLC on its own has no such check.
            if (IsConnected == false)
                return false;

            return ReceiveFromPLC(in szDevice, readSize, ref readData);
        }

        public override bool SetDevice2(in string devLabel, short writeData)
        {
            int ret = -1;
            try
            {
                ret = _actUtlType.SetDevice2(devLabel, writeData);
            }
            catch (Exception ex)
            {
                Log.E("Exception (SetDevice2): " + ex.Message, nameof(SetDevice2));
            }

            if (!ret.Equals(_success))
            {
                Log.E($"SetDevice2 fail: 0x{ret:x8} [HEX]", nameof(SetDevice2));
                return false;
            }

            return true;
        }
    }
}
