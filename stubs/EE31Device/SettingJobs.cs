// Part of EE31Device, the STAND-IN for measuring devices used only by the end-to-end tests:
// the commands of the device jobs sensor parameters, logged data, Ethernet, mode configuration and process parameters, backup/restore, firmware update, counters and limits.
//
// A command is answered only when the configuration sets up its part (key below); otherwise it is
// left to Program.cs, which answers NAK 0xFE (unknown command). 0xF1 (firmware update) is always there.
// Where a write command carries the same record as a read command, the written bytes are kept and
// returned by the read. Numbers are little-endian, floats 4-byte IEEE.
//
// Config keys (device section):
//   humisensor = 75.5 230          0x92 -> [capacity f, coefficient u16]      0x93 [same] writes
//   humioffsetgain = 0.5 1.01      0x94 -> [offset f, gain f]                 0x95 [same, 01]
//   tempsensor = 1000 3850         0x96 -> [R0 f, coefficient u16]            0x97 [same]
//   tempsensor2 = 100 3850         0x98 [02] -> [R0 f, coefficient u16]       0x99 [same, 02]
//   tempoffset = 0.25              0x9A -> [offset f]                         0x9B [same]
//   humitrigger = 85               0x9C -> [trigger f, 3 x f]                 0x9D [4 x f]
//   waterab = 1.5 -2.25            0x7E (no param) -> [A f, B f]              0x7F [A f, B f] (8 bytes)
//   waterc = 1 2 3 4               0x7A -> [C1..C4 f]                         0x7B [same]
//   sorption = a0 a1 a2 a3 a4 t    0xAC -> [a0..a4 f, temperature f]          0xAD [same]
//   recovery.<m> = type:seconds    0x91 [00, m] -> [00, m, type, value]; 0x91 [01, m, type, value] writes
//                                  (m 1 humidity, 2 temperature, 3 water; type 0x09 SHORT_TIME = u16 s,
//                                  0x0A QUADWORD_TIME = u32 s)
//   automode.<task> = 0|1          0x90 [00, task] -> [00, task, 08, state]; 0x90 [01, task, 08, state] writes
//   oilname = Oil A  oilnamemax = 20   0x7C -> name padded with zeros to oilnamemax; 0x7D [name] (NAK FC if longer)
//   media.<slot> = id version f1 .. f9   medianame.<slot> = text (20 chars)
//                                  0x9F [slot] (1 byte) -> [id u16, version u16, name 20, f1..f9 f] (60 bytes)
//                                  0x9E [slot, same 60 bytes] (61 bytes) writes
//   mode.<idx> = [type:]value      0xD5 [00, idx] -> [00, idx, type, value]; 0xD5 [01, idx, type, value] writes
//                                  (type 7 when left out; index 3 = media correction type 0 off / 1 user;
//                                  indexes that OutputJobs.cs does not answer)
//   lograte = 60  logmax = 1000  logcodes = 1 10  logblock = 2  log.<unix time> = v1 v2 ..
//                                  0x25 [00] -> [25, 00, rate u32]; [01, rate u32] -> [25, 01];
//                                  [0A] -> [25, 0A, count u32, max u32, oldest u32, newest u32];
//                                  [02] clears -> [25, 02];
//                                  [14, tnr, type, maxLen, from u32, to u32, step u16, n, (code, 01, 01) x n]
//                                  -> [25, 14], then frames without ack byte, sent by the device:
//                                  [1E, 00, tnr, records, n, (time u32, f x n) x records] (at most logblock
//                                  records and maxLen bytes each), answered by the host with
//                                  0x25 [06 00 1E tnr 02] (go on) / [.. 01] (abort); at the end
//                                  [28, 00, 03] (done) / [28, 00, 02] (aborted), answered with [06 00 28].
//                                  Records with from <= time <= to, at least step seconds apart; codes
//                                  are the value ids the library sends (MVCode numbers), values in
//                                  the order of logcodes.
//   ethernet = 0x05 (flags: bit 0 module, bit 2 static)  ethernet.ip / .mask / .gateway / .dns = a.b.c.d
//                                  0x26 [00 00 00] -> [26, flags u32];
//                                  [00 00 02|03 kind] -> [26, kind, ip, mask, gateway, dns] (each 4 bytes,
//                                  last octet first); [01 00 02 00, 16 bytes] writes them -> [26]
//   param.<class>.<cat>.<nr>.<id> = bytes
//                                  0xEB [00, class u16, cat u16, nr, id u32] -> [00, bytes];
//                                  0xEB [01, class u16, cat u16, nr, id u32, bytes] writes -> [01]
//                                  (cells that OutputJobs.cs does not answer)
//   productionstep = 3             0x85 -> [step]; 0x84 [step] writes
//   customercal.<idx> = offset gain ptLo ptHi   customercaldate.<idx> = 2024-05-17
//                                  presets of the customer calibration (0xCD/0x5F, 0xE1/0xE0) that
//                                  OutputJobs.cs answers; Backup / Restore go through those commands
//   minmax.<code> = min max        0x30 [(code, sel) x k] with sel 02 min / 03 max -> [units, (01, f) x k]
//   consumption = 1234.5           0x30 [8C, 01] -> [units, 01, f]   (codes: MVCode numbers; 8C = 140)
//                                  0x39 [codes] resets: 38 / 39 temperature min / max to the present
//                                  value of index 0, 1E the consumption counter to 0
//   fwmaxlen = 32                  0xF1 firmware update (bootloader), always answered:
//                                  [0A, hw u16] activate -> [00, 01, 00 00] (settings and bus address
//                                  kept, no wait), NAK FD when already active, NAK FC for another hw code;
//                                  [1E, hw u16] init -> [maxLen u16]; [64, ..] / [28, ..] blocks -> ACK;
//                                  [32, memory, address u32, length u16, crc16 u16] followed by length raw
//                                  bytes outside any frame -> ACK, NAK 02 on a CRC mismatch;
//                                  [5A] finish -> [00 00] (no wait); the new firmware version is
//                                  bytes 0..2 (major, minor, build) of memory 0x20 at address 0.
using System.Globalization;

sealed partial class Ee31Device
{
    /// <summary>A record read by one command and written by another; layout: f = float, H = u16.</summary>
    sealed record Rec(string Key, byte Read, byte Write, string Layout, byte[] ReadParam, byte[] WriteTail)
    {
        public int Size => Layout.Sum(c => c == 'f' ? 4 : 2);
    }

    static readonly Rec[] Recs =
    {
        new("humisensor", 0x92, 0x93, "fH", new byte[0], new byte[0]),
        new("humioffsetgain", 0x94, 0x95, "ff", new byte[0], new byte[] { 1 }),
        new("tempsensor", 0x96, 0x97, "fH", new byte[0], new byte[0]),
        new("tempsensor2", 0x98, 0x99, "fH", new byte[] { 2 }, new byte[] { 2 }),
        new("tempoffset", 0x9A, 0x9B, "f", new byte[0], new byte[0]),
        new("humitrigger", 0x9C, 0x9D, "ffff", new byte[0], new byte[0]),
        new("waterab", 0x7E, 0x7F, "ff", new byte[0], new byte[0]),
        new("waterc", 0x7A, 0x7B, "ffff", new byte[0], new byte[0]),
        new("sorption", 0xAC, 0xAD, "ffffff", new byte[0], new byte[0]),
    };

    sealed class MediaSlot { public ushort Id, Version; public string Name = ""; public float[] F = new float[9]; }

    // sensor parameters
    readonly Dictionary<string, byte[]> records = new();
    readonly SortedDictionary<byte, byte[]> recovery = new();        // measurand -> [type, value]
    readonly SortedDictionary<byte, byte> autoModes = new();          // task id -> state
    string oilName;
    int oilNameMax = 20;
    readonly SortedDictionary<byte, MediaSlot> media = new();
    readonly SortedDictionary<byte, byte[]> modes = new();            // 0xD5 index -> [type, value]
    // logged data
    bool logPresent;
    uint logRate = 60, logMax = 1000;
    byte[] logCodes = new byte[0];
    int logBlock = 20;
    readonly SortedDictionary<uint, float[]> logRecords = new();
    Queue<byte[]> logFrames;                                           // frames of a running download
    byte logTnr;
    // Ethernet
    bool ethPresent;
    uint ethFlags;
    readonly byte[][] ethStored = { new byte[4], new byte[4], new byte[4], new byte[4] };   // ip, mask, gateway, dns; last octet first
    // process parameters, production step
    readonly SortedDictionary<string, byte[]> processParams = new();  // hex of [class u16, cat u16, nr, id u32] -> data
    int? productionStep;
    // counters and limits
    readonly Dictionary<(byte code, byte sel), float> extraValues = new();
    // firmware update
    int fwMaxLen = 32;
    bool bootloader;
    readonly SortedDictionary<byte, SortedDictionary<uint, byte>> fwMemory = new();
    int fwFrames;
    byte[] fwPendingHeader;

    /// <summary>Bytes the host sends right after the last frame, outside any frame (0xF1 memory block).</summary>
    public int RawWanted;
    /// <summary>Frames (payload without ack byte) the device sends on its own after answering a request.</summary>
    readonly List<byte[]> unsolicited = new();

    static readonly (byte code, byte sel)[] NoKey = new (byte, byte)[0];
    static (byte ack, byte[] payload)? Silent => (0, null);   // handled, no reply

    public List<byte[]> TakeUnsolicited()
    {
        var r = unsolicited.ToList();
        unsolicited.Clear();
        return r;
    }

    /// <summary>Answers the commands of these jobs; null = not one of them.</summary>
    (byte ack, byte[] payload)? HandleSettingJobs(byte cmd, byte[] p)
    {
        foreach (var rec in Recs)
        {
            if (!records.TryGetValue(rec.Key, out var data)) continue;
            if (cmd == rec.Read && p.SequenceEqual(rec.ReadParam)) return Ack(data);
            if (cmd == rec.Write && p.Length == rec.Size + rec.WriteTail.Length && p.Skip(rec.Size).SequenceEqual(rec.WriteTail))
            {
                records[rec.Key] = p.Take(rec.Size).ToArray();
                return Ack();
            }
        }
        switch (cmd)
        {
            case 0x9F when media.Count > 0:   // media correction slot read
                return media.TryGetValue(p[0], out var slot) ? Ack(MediaBytes(slot)) : Nak(0xFC);
            case 0x9E when media.Count > 0:  // media correction slot write
            {
                var s = new MediaSlot { Id = BitConverter.ToUInt16(p, 1), Version = BitConverter.ToUInt16(p, 3), Name = Config.Text(p, 5, 20) };
                for (int i = 0; i < 9; i++) s.F[i] = BitConverter.ToSingle(p, 25 + 4 * i);
                media[p[0]] = s;
                return Ack();
            }
            case 0x91 when recovery.Count > 0:   // auto recovery duration
            {
                if (p.Length == 2 && p[0] == 0)
                    return recovery.TryGetValue(p[1], out var rv) ? Ack(new byte[] { 0, p[1] }.Concat(rv).ToArray()) : Nak(0xFC);
                if (p.Length >= 4 && p[0] == 1 && recovery.ContainsKey(p[1]) && CodedSize(p[2]) == p.Length - 3)
                {
                    recovery[p[1]] = p.Skip(2).ToArray();
                    return Ack();
                }
                return Nak(0xFC);
            }
            case 0x90 when autoModes.Count > 0:   // activation of automatic modes
                if (p.Length == 2 && p[0] == 0)
                    return autoModes.TryGetValue(p[1], out var st) ? Ack(0, p[1], 0x08, st) : Nak(0xFC);
                if (p.Length == 4 && p[0] == 1 && autoModes.ContainsKey(p[1]) && p[2] == 0x08)
                {
                    autoModes[p[1]] = p[3];
                    return Ack();
                }
                return Nak(0xFC);
            case 0x7C when oilName != null:
                return Ack(Config.Pad16(oilName).Concat(new byte[oilNameMax]).Take(Math.Max(oilNameMax, oilName.Length)).ToArray());
            case 0x7D when oilName != null:
                if (p.Length == 0 || p.Length > oilNameMax) return Nak(0xFC);
                oilName = Config.Text(p);
                return Ack();
            case 0xD5 when modes.Count > 0:   // mode configuration
                if (p.Length == 2 && p[0] == 0)
                    return modes.TryGetValue(p[1], out var mv) ? Ack(new byte[] { 0, p[1] }.Concat(mv).ToArray()) : Nak(0xFC);
                if (p.Length >= 4 && p[0] == 1 && modes.TryGetValue(p[1], out var old) && old[0] == p[2] && old.Length == p.Length - 2)
                {
                    modes[p[1]] = p.Skip(2).ToArray();
                    return Ack(1, p[1]);
                }
                return Nak(0xFC);
            case 0x25 when logPresent:
                return LogCommand(p);
            case 0x26 when ethPresent:
                return EthernetCommand(p);
            case 0xEB when processParams.Count > 0:   // process parameter
            {
                if (p.Length < 10 || p[0] > 1) return Nak(0xFC);
                string key = Program.Hex(p.Skip(1).Take(9));
                if (!processParams.ContainsKey(key)) return Nak(0xFC);
                if (p[0] == 0) return p.Length == 10 ? Ack(new byte[] { 0 }.Concat(processParams[key]).ToArray()) : Nak(0xFC);
                processParams[key] = p.Skip(10).ToArray();
                return Ack(1);
            }
            case 0x85 when productionStep != null:
                return Ack((byte)productionStep.Value);
            case 0x84 when productionStep != null:
                if (p.Length != 1) return Nak(0xFC);
                productionStep = p[0];
                return Ack();
            case 0x30 when extraValues.Count > 0:   // min / max / consumption counter; anything else: Program.cs
            {
                if (p.Length == 0 || p.Length % 2 != 0) return null;
                var keys = Enumerable.Range(0, p.Length / 2).Select(i => (p[2 * i], p[2 * i + 1])).ToArray();
                if (!keys.All(extraValues.ContainsKey)) return null;
                return Ack(new[] { Units }.Concat(keys.SelectMany(k => new byte[] { 0x01 }.Concat(BitConverter.GetBytes(extraValues[k])))).ToArray());
            }
            case 0x39 when extraValues.Count > 0:   // resets
            {
                float present = Values.TryGetValue(0, out var t) ? (float)t.Value : float.NaN;
                var resets = new Dictionary<byte, ((byte, byte) key, float value)>
                {
                    [0x38] = ((1, 2), present), [0x39] = ((1, 3), present), [0x1E] = ((140, 1), 0f)
                };
                if (p.Length == 0 || p.Any(c => !resets.ContainsKey(c) || !extraValues.ContainsKey(resets[c].key))) return Nak(0xFC);
                foreach (var c in p) extraValues[resets[c].key] = resets[c].value;
                return Ack();
            }
            case 0xF1:
                return FirmwareCommand(p);
        }
        // a record command of this device with parameters that fit none of the above
        return Recs.Any(r => records.ContainsKey(r.Key) && (cmd == r.Read || cmd == r.Write)) ? Nak(0xFC) : null;
    }

    static int CodedSize(byte type) => type switch { 1 or 2 or 3 or 0x0A => 4, 4 or 5 or 9 => 2, 6 or 7 or 8 => 1, _ => -1 };

    static byte[] MediaBytes(MediaSlot s)
    {
        var b = new List<byte>();
        b.AddRange(BitConverter.GetBytes(s.Id));
        b.AddRange(BitConverter.GetBytes(s.Version));
        b.AddRange(Config.Pad16(s.Name).Concat(new byte[20]).Take(20));
        foreach (var f in s.F) b.AddRange(BitConverter.GetBytes(f));
        return b.ToArray();
    }

    (byte ack, byte[] payload)? LogCommand(byte[] p)
    {
        if (p.Length == 0) return Nak(0xFC);
        switch (p[0])
        {
            case 0x00: return p.Length == 1 ? Ack(new byte[] { 0x25, 0x00 }.Concat(BitConverter.GetBytes(logRate)).ToArray()) : Nak(0xFC);
            case 0x01:
                if (p.Length != 5) return Nak(0xFC);
                logRate = BitConverter.ToUInt32(p, 1);
                return Ack(0x25, 0x01);
            case 0x0A:
            {
                uint oldest = logRecords.Count > 0 ? logRecords.Keys.First() : 0, newest = logRecords.Count > 0 ? logRecords.Keys.Last() : 0;
                return Ack(new byte[] { 0x25, 0x0A }.Concat(new[] { (uint)logRecords.Count, logMax, oldest, newest }.SelectMany(BitConverter.GetBytes)).ToArray());
            }
            case 0x02:
                logRecords.Clear();
                return Ack(0x25, 0x02);
            case 0x14:   // start download
            {
                if (p.Length < 15 || p.Length != 15 + 3 * p[14]) return Nak(0xFC);
                int maxLen = p[3], n = p[14];
                uint from = BitConverter.ToUInt32(p, 4), to = BitConverter.ToUInt32(p, 8);
                ushort step = BitConverter.ToUInt16(p, 12);
                var positions = Enumerable.Range(0, n).Select(i => Array.IndexOf(logCodes, p[15 + 3 * i])).ToArray();
                int perBlock = Math.Min(logBlock, (maxLen - 5) / (4 + 4 * n));
                if (perBlock < 1) return Nak(0xFC);
                var chosen = new List<KeyValuePair<uint, float[]>>();
                foreach (var r in logRecords.Where(r => r.Key >= from && r.Key <= to))
                    if (chosen.Count == 0 || r.Key >= chosen[^1].Key + step) chosen.Add(r);
                logFrames = new Queue<byte[]>();
                byte tnr = 0;
                for (int i = 0; i < chosen.Count; i += perBlock)
                {
                    var block = chosen.Skip(i).Take(perBlock).ToList();
                    var f = new List<byte> { 0x1E, 0x00, ++tnr, (byte)block.Count, (byte)n };
                    foreach (var r in block)
                    {
                        f.AddRange(BitConverter.GetBytes(r.Key));
                        foreach (int pos in positions) f.AddRange(BitConverter.GetBytes(pos < 0 || pos >= r.Value.Length ? float.NaN : r.Value[pos]));
                    }
                    logFrames.Enqueue(f.ToArray());
                }
                logFrames.Enqueue(new byte[] { 0x28, 0x00, 0x03 });
                NextLogFrame();
                return Ack(0x25, 0x14);
            }
            case 0x06:   // the host's answer to a frame of the download
                if (p.Length == 5 && p[1] == 0 && p[2] == 0x1E && logFrames != null && p[3] == logTnr)
                {
                    if (p[4] == 0x01) logFrames = new Queue<byte[]>(new[] { new byte[] { 0x28, 0x00, 0x02 } });
                    NextLogFrame();
                }
                else if (p.Length == 3 && p[1] == 0 && p[2] == 0x28) logFrames = null;
                return Silent;
        }
        return Nak(0xFC);
    }

    void NextLogFrame()
    {
        if (logFrames == null || logFrames.Count == 0) return;
        var f = logFrames.Dequeue();
        if (f[0] == 0x1E) logTnr = f[2];
        unsolicited.Add(f);
    }

    (byte ack, byte[] payload)? EthernetCommand(byte[] p)
    {
        if (p.Length == 3 && p[0] == 0 && p[1] == 0 && p[2] == 0)
            return Ack(new byte[] { 0x26 }.Concat(BitConverter.GetBytes(ethFlags)).ToArray());
        if (p.Length == 4 && p[0] == 0 && p[1] == 0 && (p[2] == 2 || p[2] == 3))
            return Ack(new byte[] { 0x26, p[3] }.Concat(ethStored.SelectMany(a => a)).ToArray());
        if (p.Length == 20 && p[0] == 1 && p[1] == 0 && p[2] == 2)
        {
            for (int i = 0; i < 4; i++) Array.Copy(p, 4 + 4 * i, ethStored[i], 0, 4);
            return Ack(0x26);
        }
        return Nak(0xFC);
    }

    (byte ack, byte[] payload)? FirmwareCommand(byte[] p)
    {
        if (p.Length == 0) return Nak(0xFC);
        switch (p[0])
        {
            case 0x0A:   // activate the bootloader
                if (p.Length != 3) return Nak(0xFC);
                if (bootloader) return Nak(0xFD);
                if ((p[1] | (p[2] << 8)) != HwCode) return Nak(0xFC);
                bootloader = true;
                return Ack(0x00, 0x01, 0x00, 0x00);
            case 0x1E:   // init
                if (p.Length != 3 || (p[1] | (p[2] << 8)) != HwCode) return Nak(0xFC);
                bootloader = true;
                fwMemory.Clear();
                fwFrames = 0;
                return Ack((byte)fwMaxLen, (byte)(fwMaxLen >> 8));
            case 0x64:
            case 0x28:
                if (!bootloader) return Nak(0xFC);
                fwFrames++;
                return Ack();
            case 0x32:   // memory block header; the data follows outside the frame
                if (!bootloader || p.Length != 10) return Nak(0xFC);
                fwPendingHeader = p;
                RawWanted = p[6] | (p[7] << 8);
                if (RawWanted == 0) return TakeRaw(new byte[0]);
                return Silent;
            case 0x5A:   // finish: start the new firmware
            {
                if (!bootloader || p.Length != 1) return Nak(0xFC);
                bootloader = false;
                if (fwMemory.TryGetValue(0x20, out var flash) && flash.ContainsKey(0) && flash.ContainsKey(1) && flash.ContainsKey(2))
                    Fw = new[] { flash[0], flash[1], flash[2] };
                return Ack(0x00, 0x00);
            }
        }
        return Nak(0xFC);
    }

    /// <summary>The raw bytes after a 0xF1 memory block header have arrived: the reply to that frame.</summary>
    public (byte ack, byte[] payload)? TakeRaw(byte[] raw)
    {
        RawWanted = 0;
        var h = fwPendingHeader;
        fwPendingHeader = null;
        if (h == null) return Nak(0xFC);
        if (Program.Crc16Modbus(raw, raw.Length) != (h[8] | (h[9] << 8))) return Nak(0x02);
        if (!fwMemory.TryGetValue(h[1], out var mem)) fwMemory[h[1]] = mem = new SortedDictionary<uint, byte>();
        uint addr = BitConverter.ToUInt32(h, 2);
        for (int i = 0; i < raw.Length; i++) mem[addr + (uint)i] = raw[i];
        fwFrames++;
        return Ack();
    }

    static byte[] Floats(string v, string layout)
    {
        var w = Config.Words(v);
        if (w.Length != layout.Length) throw new FormatException($"expected {layout.Length} numbers: {v}");
        return layout.Select((c, i) => c == 'f' ? BitConverter.GetBytes((float)Config.Dbl(w[i])) : BitConverter.GetBytes((ushort)Config.Int(w[i]))).SelectMany(b => b).ToArray();
    }

    static string Numbers(byte[] b, string layout)
    {
        var r = new List<string>();
        int at = 0;
        foreach (var c in layout)
        {
            r.Add(c == 'f' ? BitConverter.ToSingle(b, at).ToString("R", CultureInfo.InvariantCulture) : BitConverter.ToUInt16(b, at).ToString(CultureInfo.InvariantCulture));
            at += c == 'f' ? 4 : 2;
        }
        return string.Join(" ", r);
    }

    static byte[] Octets(string v) => v.Split('.').Select(x => (byte)Config.Int(x)).Reverse().ToArray();

    /// <summary>Sets a configuration key of these jobs; false = not one of them.</summary>
    bool ApplySettingJobKey(string key, string v)
    {
        var rec = Recs.FirstOrDefault(r => r.Key == key);
        if (rec != null) { records[key] = Floats(v, rec.Layout); return true; }
        string[] w = Config.Words(v);
        int dot = key.IndexOf('.');
        string head = dot < 0 ? key : key.Substring(0, dot), tail = dot < 0 ? null : key.Substring(dot + 1);
        switch (head)
        {
            case "recovery" when tail != null:
            {
                var t = v.Split(':');
                byte type = (byte)Config.Int(t[0]);
                ulong s = (ulong)Config.Int(t[1]);
                byte[] value = CodedSize(type) switch { 1 => new[] { (byte)s }, 2 => BitConverter.GetBytes((ushort)s), 4 => BitConverter.GetBytes((uint)s), _ => throw new FormatException("recovery type " + type) };
                recovery[(byte)Config.Int(tail)] = new[] { type }.Concat(value).ToArray();
                return true;
            }
            case "automode" when tail != null: autoModes[(byte)Config.Int(tail)] = (byte)Config.Int(v); return true;
            case "oilname": oilName = v; return true;
            case "oilnamemax": oilNameMax = Config.Int(v); return true;
            case "media" when tail != null:
            {
                byte i = (byte)Config.Int(tail);
                var s = media.TryGetValue(i, out var o) ? o : media[i] = new MediaSlot();
                s.Id = (ushort)Config.Int(w[0]);
                s.Version = (ushort)Config.Int(w[1]);
                s.F = w.Skip(2).Select(x => (float)Config.Dbl(x)).Concat(new float[9]).Take(9).ToArray();
                return true;
            }
            case "medianame" when tail != null:
            {
                byte i = (byte)Config.Int(tail);
                (media.TryGetValue(i, out var o) ? o : media[i] = new MediaSlot()).Name = v;
                return true;
            }
            case "mode" when tail != null:
            {
                var t = v.Split(':');
                modes[(byte)Config.Int(tail)] = t.Length > 1 ? new[] { (byte)Config.Int(t[0]), (byte)Config.Int(t[1]) } : new[] { (byte)7, (byte)Config.Int(t[0]) };
                return true;
            }
            case "lograte": logPresent = true; logRate = (uint)Config.Int(v); return true;
            case "logmax": logPresent = true; logMax = (uint)Config.Int(v); return true;
            case "logcodes": logPresent = true; logCodes = Config.Bytes(v); return true;
            case "logblock": logPresent = true; logBlock = Config.Int(v); return true;
            case "log" when tail != null:
                logPresent = true;
                logRecords[uint.Parse(tail, CultureInfo.InvariantCulture)] = w.Select(x => (float)Config.Dbl(x)).ToArray();
                return true;
            case "ethernet" when tail == null: ethPresent = true; ethFlags = (uint)Config.Int(v); return true;
            case "ethernet":
            {
                int i = Array.IndexOf(new[] { "ip", "mask", "gateway", "dns" }, tail);
                if (i < 0) return false;
                ethPresent = true;
                ethStored[i] = Octets(v);
                return true;
            }
            case "param" when tail != null:
            {
                var n = tail.Split('.');
                if (n.Length != 4) throw new FormatException("param.<class>.<cat>.<nr>.<id>");
                var id = BitConverter.GetBytes((ushort)Config.Int(n[0])).Concat(BitConverter.GetBytes((ushort)Config.Int(n[1])))
                    .Concat(new[] { (byte)Config.Int(n[2]) }).Concat(BitConverter.GetBytes((uint)Config.Int(n[3])));
                processParams[Program.Hex(id)] = Config.Bytes(v);
                return true;
            }
            case "productionstep": productionStep = Config.Int(v); return true;
            case "customercal" when tail != null:   // preset of the customer calibration that OutputJobs.cs answers
                Cal[(byte)Config.Int(tail)] = w.Select(x => BitConverter.GetBytes((float)Config.Dbl(x))).SelectMany(b => b).Concat(new byte[16]).Take(16).ToArray();
                return true;
            case "customercaldate" when tail != null:
            {
                var d = DateTime.ParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                CalDate[(byte)Config.Int(tail)] = new[] { (byte)d.Day, (byte)d.Month, (byte)(d.Year - 2000) };
                return true;
            }
            case "minmax" when tail != null:
            {
                byte code = (byte)Config.Int(tail);
                extraValues[(code, 2)] = (float)Config.Dbl(w[0]);
                extraValues[(code, 3)] = (float)Config.Dbl(w[1]);
                return true;
            }
            case "consumption": extraValues[(140, 1)] = (float)Config.Dbl(v); return true;
            case "fwmaxlen": fwMaxLen = Config.Int(v); return true;
        }
        return false;
    }

    /// <summary>Factory reset (0x63): this part back to the configuration.</summary>
    void ResetSettingJobs()
    {
        records.Clear(); recovery.Clear(); autoModes.Clear(); media.Clear(); modes.Clear();
        oilName = null; oilNameMax = 20;
        logPresent = false; logRate = 60; logMax = 1000; logCodes = new byte[0]; logBlock = 20; logRecords.Clear(); logFrames = null;
        ethPresent = false; ethFlags = 0; foreach (var a in ethStored) Array.Clear(a);
        processParams.Clear(); productionStep = null; extraValues.Clear();
        fwMaxLen = 32;
        foreach (var kv in Cfg) ApplySettingJobKey(kv.Key, kv.Value);
    }

    /// <summary>This part's state for the stdin "dump" line.</summary>
    IEnumerable<string> DumpSettingJobs()
    {
        foreach (var rec in Recs)
            if (records.TryGetValue(rec.Key, out var b)) yield return $"{rec.Key}={Numbers(b, rec.Layout)}";
        foreach (var r in recovery) yield return $"recovery.{r.Key}=0x{r.Value[0]:X2}:{(r.Value.Length == 5 ? BitConverter.ToUInt32(r.Value, 1) : r.Value.Length == 3 ? BitConverter.ToUInt16(r.Value, 1) : r.Value[1])}";
        foreach (var a in autoModes) yield return $"automode.{a.Key}={a.Value}";
        if (oilName != null) yield return $"oilname={oilName}";
        foreach (var m in media) yield return $"media.{m.Key}={m.Value.Id} {m.Value.Version} {m.Value.Name} {string.Join(" ", m.Value.F.Select(f => f.ToString("R", CultureInfo.InvariantCulture)))}";
        foreach (var m in modes) yield return $"mode.{m.Key}={m.Value[0]}:{Program.Hex(m.Value.Skip(1))}";
        if (logPresent) yield return $"lograte={logRate}; logcount={logRecords.Count}";
        if (ethPresent) yield return $"ethernet=0x{ethFlags:X2} {string.Join(" ", ethStored.Select(a => string.Join(".", a.Reverse())))}";
        foreach (var pp in processParams) yield return $"param.{pp.Key.Replace(' ', '-')}={Program.Hex(pp.Value)}";
        if (productionStep != null) yield return $"productionstep={productionStep}";
        foreach (var e in extraValues.OrderBy(e => e.Key)) yield return $"extra.{e.Key.code}.{e.Key.sel}={e.Value.ToString("R", CultureInfo.InvariantCulture)}";
        yield return $"fwframes={fwFrames}";
        yield return $"bootloader={(bootloader ? 1 : 0)}";
    }
}
