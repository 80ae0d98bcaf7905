// Part of EE31Device, the STAND-IN for measuring devices used only by the end-to-end tests:
// the commands of the device jobs physical outputs, communication parameters, process conditions, customer calibration, auto adjustment, output freeze time and jumpers.
// Where the library writes a record with one command and reads it with another, the written bytes are kept
// and returned, so what is written is read back.
//   0x2D [hw] -> [hw, mode, state, mv, 4 floats, variant(, error mode, value)]; 0x2C writes the same record
//        (mode 00 current / 01 voltage / 10 11 12 relay / 20 pulse; state 1 = normally open).
//   0xEB process parameter: [00 read | 01 write, 9 header bytes, payload]; read -> [00, payload]. Only the cells
//        below are answered (env norm temp+pressure, process pressure, pipe diameter, factory pipe diameter,
//        auto adjustment behaviour); others fall through to the other job handlers.
//   0xD5 mode configuration: read [00, idx] -> [00, idx, type, value], write [01, idx, type, value];
//        only idx 01 (averaging) and 8D (calibration environment) here.
//   0x5E -> [air pressure float], 0x5D [float]; 0xCB [00, code] -> [00, code, switch, hysteresis], 0xCA [00, code, 2 floats].
//   0xCD [idx] -> [offset, gain, ptLo, ptHi] floats, 0x5F [idx, same 16 bytes]; 0xE1 [idx] -> [day, month, year-2000],
//        0xE0 [idx, day, month, year-2000]; for the indexes of the measured values (others NAK FC).
//   0x89 [01] start auto adjustment -> [01]; [00] -> [1 while running, else 0]; 0x8B -> [cycle minutes u16],
//        0x8A [u16]; 0x8F -> [freeze seconds u16], 0x8E [u16]; 0xC9 -> [jumper bytes], 0xC8 [bytes].
//   0xE2 (in Program.cs) changes the comm byte; after the ACK the stand-in's own port takes the new baud rate
//        unless the change is for the next power cycle (SwitchBaud); 0x50 (Program.cs) changes the bus address.
// Config keys: output.<hw> = mode state mvIndex f1 f2 f3 f4 [variant]; normtemp, normpres, procpres, pipedia,
//   pipedia.factory, airpressure (floats); autoadjustms (run time of an auto adjustment); freeze (s); jumpers (bytes).
using System.Globalization;

sealed partial class Ee31Device
{
    public readonly SortedDictionary<byte, byte[]> Outputs = new()
    {
        [1] = OutputRecord(1, "0x00 0 0 -40 60 4 20 1"),    // analog current, T -40..60 -> 4..20 mA
        [2] = OutputRecord(2, "0x10 1 2 0 100 60 5 1"),     // relay, hysteresis, normally open, rH, switch 60, hysteresis 5
        [3] = OutputRecord(3, "0x20 1 2 0 100 0.5 10 1"),   // pulse, normally open, rH, width 0.5, weight 10
    };

    const string CellNorm = "00 00 02 00 00 00 01 02 00", CellProcPres = "00 00 02 00 00 00 04 02 00",
        CellPipeDia = "03 00 58 00 00 00 00 00 00", CellPipeDiaFactory = "03 00 58 00 00 10 00 00 00",
        CellAutoAdjust = "05 00 0B 00 00 00 05 00 00";
    public readonly Dictionary<string, byte[]> Cells = new()
    {
        [CellNorm] = Floats(20, 1013.25), [CellProcPres] = Floats(0), [CellPipeDia] = Floats(20), [CellAutoAdjust] = new byte[] { 0 }
    };
    public readonly Dictionary<byte, byte[]> Modes = new() { [0x01] = new byte[] { 7, 0 }, [0x8D] = new byte[] { 7, 0 } };
    public readonly Dictionary<byte, byte[]> MinFlux = new();
    public readonly Dictionary<byte, byte[]> Cal = new(), CalDate = new();
    public byte[] AirPressure = Floats(1013.25), Jumpers = { 0 };
    public ushort CycleMinutes = 60, FreezeSeconds;
    public int AutoAdjustMs = 1000, PortBaud = 9600;
    public DateTime AutoAdjustUntil = DateTime.MinValue;

    static byte[] Floats(params double[] v) => v.SelectMany(x => BitConverter.GetBytes((float)x)).ToArray();
    static byte[] U16(ushort v) => BitConverter.GetBytes(v);
    static byte[] OutputRecord(byte hw, string v)
    {
        var w = Config.Words(v);
        var r = new List<byte> { hw, (byte)Config.Int(w[0]), (byte)Config.Int(w[1]), (byte)Config.Int(w[2]) };
        r.AddRange(Floats(w.Skip(3).Take(4).Select(Config.Dbl).ToArray()));
        if (w.Length > 7) r.Add((byte)Config.Int(w[7]));
        return r.ToArray();
    }

    /// <summary>Answers the commands of these jobs; null = not one of them.</summary>
    (byte ack, byte[] payload)? HandleOutputJobs(byte cmd, byte[] p)
    {
        switch (cmd)
        {
            case 0x2D:
                return p.Length == 1 && Outputs.TryGetValue(p[0], out var rec) ? Ack(rec) : Nak(0xFC);
            case 0x2C:
                if (p.Length < 3 || !Outputs.ContainsKey(p[0])) return Nak(0xFC);
                Outputs[p[0]] = p.ToArray();
                return Ack();
            case 0xEB:
            {
                if (p.Length < 10 || p[0] > 1) return null;
                string key = Program.Hex(p.Skip(1).Take(9));
                if (!Cells.ContainsKey(key) && key != CellPipeDiaFactory) return null;   // not a cell of these jobs
                if (p[0] == 1)
                {
                    if (p.Length == 10) return Nak(0xFC);
                    Cells[key] = p.Skip(10).ToArray();
                    return Ack();
                }
                return p.Length == 10 && Cells.TryGetValue(key, out var cell) ? Ack(new byte[] { 0 }.Concat(cell).ToArray()) : Nak(0xFC);
            }
            case 0xD5:
                if (p.Length < 2 || !Modes.ContainsKey(p[1])) return null;
                if (p[0] == 0 && p.Length == 2) return Ack(new byte[] { 0, p[1] }.Concat(Modes[p[1]]).ToArray());
                if (p[0] == 1 && p.Length == 4) { Modes[p[1]] = new[] { p[2], p[3] }; return Ack(); }
                return Nak(0xFC);
            case 0x5E: return Ack(AirPressure);
            case 0x5D:
                if (p.Length != 4) return Nak(0xFC);
                AirPressure = p.ToArray();
                return Ack();
            case 0xCB:
                if (p.Length != 2 || p[0] != 0) return Nak(0xFC);
                return Ack(new byte[] { 0, p[1] }.Concat(MinFlux.TryGetValue(p[1], out var mf) ? mf : Floats(0, 0)).ToArray());
            case 0xCA:
                if (p.Length != 10 || p[0] != 0) return Nak(0xFC);
                MinFlux[p[1]] = p.Skip(2).ToArray();
                return Ack();
            case 0xCD:
                if (p.Length != 1 || !Values.ContainsKey(p[0])) return Nak(0xFC);
                return Ack(Cal.TryGetValue(p[0], out var cd) ? cd : Floats(0, 1, 0, 100));
            case 0x5F:
                if (p.Length != 17 || !Values.ContainsKey(p[0])) return Nak(0xFC);
                Cal[p[0]] = p.Skip(1).ToArray();
                return Ack();
            case 0xE1:
                if (p.Length != 1 || !Values.ContainsKey(p[0])) return Nak(0xFC);
                return Ack(CalDate.TryGetValue(p[0], out var date) ? date : new byte[] { 1, 1, 1 });   // 1.1.2001 = none
            case 0xE0:
                if (p.Length != 4 || !Values.ContainsKey(p[0])) return Nak(0xFC);
                CalDate[p[0]] = p.Skip(1).ToArray();
                return Ack();
            case 0x89:
                if (p.Length != 1 || p[0] > 1) return Nak(0xFC);
                if (p[0] == 1) AutoAdjustUntil = DateTime.UtcNow.AddMilliseconds(AutoAdjustMs);
                return Ack((byte)(p[0] == 1 || DateTime.UtcNow < AutoAdjustUntil ? 1 : 0));
            case 0x8B: return Ack(U16(CycleMinutes));
            case 0x8A:
                if (p.Length != 2) return Nak(0xFC);
                CycleMinutes = BitConverter.ToUInt16(p);
                return Ack();
            case 0x8F: return Ack(U16(FreezeSeconds));
            case 0x8E:
                if (p.Length != 2) return Nak(0xFC);
                FreezeSeconds = BitConverter.ToUInt16(p);
                return Ack();
            case 0xC9: return Ack(Jumpers);
            case 0xC8:
                if (p.Length != Jumpers.Length) return Nak(0xFC);
                Jumpers = p.ToArray();
                return Ack();
        }
        return null;
    }

    /// <summary>After the reply to 0xE2 (applied at once, not at the next power cycle) the stand-in's port takes the new baud rate.</summary>
    public void SwitchBaud(System.IO.Ports.SerialPort port, byte cmd, byte ack, byte[] p)
    {
        if (cmd != 0xE2 || ack != 0x06 || (p.Length >= 3 && p[2] == 2)) return;
        int[] rates = (Comm & 0x80) != 0 ? new[] { 300, 600, 1200, 2400 } : new[] { 4800, 9600, 19200, 38400, 57600, 76800, 115200 };
        try
        {
            while (port.BytesToWrite > 0) Thread.Sleep(1);   // the ACK still goes out at the old rate
            port.BaudRate = rates[Comm & 0x07];
            PortBaud = port.BaudRate;
            Program.Log("baud rate now " + PortBaud);
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException) { Program.Log("baud rate not changed: " + ex.Message); }
    }

    /// <summary>Sets a configuration key of these jobs; false = not one of them.</summary>
    bool ApplyOutputJobKey(string key, string v)
    {
        void SetFloat(string cell, int offset) { var b = Cells.TryGetValue(cell, out var c) ? c : Floats(0); BitConverter.GetBytes((float)Config.Dbl(v)).CopyTo(b, offset); Cells[cell] = b; }
        if (key.StartsWith("output."))
        {
            byte hw = (byte)Config.Int(key.Substring(7));
            Outputs[hw] = OutputRecord(hw, v);
            return true;
        }
        switch (key)
        {
            case "normtemp": SetFloat(CellNorm, 0); return true;
            case "normpres": SetFloat(CellNorm, 4); return true;
            case "procpres": SetFloat(CellProcPres, 0); return true;
            case "pipedia": SetFloat(CellPipeDia, 0); return true;
            case "pipedia.factory": SetFloat(CellPipeDiaFactory, 0); return true;
            case "airpressure": AirPressure = Floats(Config.Dbl(v)); return true;
            case "autoadjustms": AutoAdjustMs = Config.Int(v); return true;
            case "freeze": FreezeSeconds = (ushort)Config.Int(v); return true;
            case "jumpers": Jumpers = Config.Bytes(v); return true;
        }
        return false;
    }

    /// <summary>State of these jobs for the "dump" line.</summary>
    IEnumerable<string> OutputJobsDump() =>
        new[] { $"baud={PortBaud}", $"jumpers={Program.Hex(Jumpers)}" }
        .Concat(Outputs.Select(o => $"output.{o.Key}={Program.Hex(o.Value)}"))
        .Concat(Cal.Select(c => $"cal.{c.Key}={string.Join(" ", Enumerable.Range(0, 4).Select(i => BitConverter.ToSingle(c.Value, 4 * i).ToString("R", CultureInfo.InvariantCulture)))}"));
}
