/*
 * Abstract contract that MXComponent fills in for a PLC link: set the logical station, open, close
 * or terminate the link, read or write blocks of 16-bit words by device label, or set one device.
 */
namespace AuroraPLC
{
    public abstract class PLCNetwork
    {
        public abstract void SetInitParams(int logicalStationNo);

        public abstract bool OpenToPLC();

        public abstract bool CloseToPLC();

        public abstract void Terminate();

        public abstract bool ReceiveFromPLC(in string devLabel, int readByteSize, ref short[] readData);

        public abstract bool SendToPLC(in string devLabel, int writeSize, ref short[] writeData);

        public abstract bool ReceiveDeviceBlock2FromPLC(in string szDevice, int readSize, ref short[] readData);

        public abstract bool SetDevice2(in string devLabel, short writeData);
    }
}
