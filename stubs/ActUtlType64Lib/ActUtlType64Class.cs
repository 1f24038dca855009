// Stand-in for the PLC communication library ActUtlType64Lib, which needs Windows, COM and a PLC:
// a simulated PLC held in memory. Its return codes are its own: 0 success, 1 not open, 2 a label
// that is not device letters followed by a decimal number. M is a bit device (one bit a number);
// every other device holds one word a number.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ActUtlType64Lib
{
    public class ActUtlType64Class
    {
        // Codes that the next Open calls answer, one per call. Only a test's own call fills it.
        public static readonly Queue<int> OpenCodes = new Queue<int>();

        private readonly Dictionary<string, short> _memory = new Dictionary<string, short>();
        private bool _isOpen;

        public int ActLogicalStationNumber { get; set; }

        public int Open()
        {
            int ret = OpenCodes.Count > 0 ? OpenCodes.Dequeue() : 0;
            _isOpen = ret == 0;
            return ret;
        }

        public int Close()
        {
            _isOpen = false;
            return 0;
        }

        public int ReadDeviceBlock2(string szDevice, int iSize, out short lpsData)
        {
            Unsafe.SkipInit(out lpsData);
            int ret = Check(szDevice, out string device, out int number);
            if (ret == 0)
            {
                Span<short> data = MemoryMarshal.CreateSpan(ref lpsData, iSize);
                for (int i = 0; i < iSize; i++)
                {
                    data[i] = GetWord(device, number + i * Step(device));
                }
            }

            return ret;
        }

        public int WriteDeviceBlock2(string szDevice, int iSize, ref short lpsData)
        {
            int ret = Check(szDevice, out string device, out int number);
            if (ret == 0)
            {
                Span<short> data = MemoryMarshal.CreateSpan(ref lpsData, iSize);
                for (int i = 0; i < iSize; i++)
                {
                    SetWord(device, number + i * Step(device), data[i]);
                }
            }

            return ret;
        }

        public int SetDevice2(string szDevice, short sData)
        {
            int ret = Check(szDevice, out string device, out int number);
            if (ret == 0)
            {
                _memory[device + number] = IsBitDevice(device) ? (short)(sData != 0 ? 1 : 0) : sData;
            }

            return ret;
        }

        private int Check(string szDevice, out string device, out int number)
        {
            Match match = Regex.Match(szDevice ?? "", @"^([A-Za-z]+)(\d{1,9})$");
            device = match.Groups[1].Value.ToUpperInvariant();
            int.TryParse(match.Groups[2].Value, out number);
            return !_isOpen ? 1 : match.Success ? 0 : 2;
        }

        private static bool IsBitDevice(string device)
        {
            return device == "M";
        }

        private static int Step(string device)
        {
            return IsBitDevice(device) ? 16 : 1;
        }

        private short GetWord(string device, int number)
        {
            if (!IsBitDevice(device))
            {
                return _memory.GetValueOrDefault(device + number);
            }

            int word = 0;
            for (int b = 0; b < 16; b++)
            {
                word |= _memory.GetValueOrDefault(device + (number + b)) << b;
            }

            return (short)word;
        }

        private void SetWord(string device, int number, short value)
        {
            if (!IsBitDevice(device))
            {
                _memory[device + number] = value;
                return;
            }

            for (int b = 0; b < 16; b++)
            {
                _memory[device + (number + b)] = (short)((value >> b) & 1);
            }
        }
    }
}
