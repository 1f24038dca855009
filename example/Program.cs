// Does a caller's part with MXComponent. It runs against the stand-in in stubs/ActUtlType64Lib,
// a simulated PLC held in memory, so no PLC is needed.
using System;
using AuroraMXComponent;
using AuroraPLC;

PLCNetwork plc = new MXComponent();
plc.SetInitParams(1);
Console.WriteLine($"OpenToPLC: {plc.OpenToPLC()}");

short[] words = { 100, -200, 300 };
Console.WriteLine($"SendToPLC D100: {plc.SendToPLC("D100", words.Length, ref words)}");
short[] read = new short[words.Length];
Console.WriteLine($"ReceiveDeviceBlock2FromPLC D100: {plc.ReceiveDeviceBlock2FromPLC("D100", read.Length, ref read)} [{string.Join(", ", read)}]");

short[] relays = { 0x0011 };
Console.WriteLine($"SendToPLC M35: {plc.SendToPLC("M35", 1, ref relays)}");
Console.WriteLine($"SetDevice2 M37: {plc.SetDevice2("M37", 1)}");
short[] relaysRead = new short[1];
Console.WriteLine($"ReceiveFromPLC M35: {plc.ReceiveFromPLC("M35", 1, ref relaysRead)} [0x{relaysRead[0]:x4}]");

Console.WriteLine($"CloseToPLC: {plc.CloseToPLC()}");
Console.WriteLine($"ReceiveDeviceBlock2FromPLC after close: {plc.ReceiveDeviceBlock2FromPLC("D100", read.Length, ref read)}");
plc.Terminate();
