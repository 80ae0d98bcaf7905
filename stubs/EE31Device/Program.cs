// EE31Device - a STAND-IN for measuring devices, used only by end-to-end tests. It is not a real
// device and not part of the product; it does not use the protocol library. It opens one end of a
// socat pty pair and answers what the library sends on the other end.
//
// Emulates:
//  * EE31 mode (default): one or more devices with different bus addresses sharing the line.
//    Request [addrLo addrHi] cmd len param.. [crcLo crcHi] sum8, reply [addrLo addrHi] cmd len ack
//    payload sum8 (len = 1 + payload, ack 06 / 15 + error code). Discovery 0x52 (broadcast, one
//    reply per unconfirmed device, spaced in time; or addressed) and 0x3F (confirm), identity
//    0x64 0x37 0x61 0x60 0xF0 0x50, name 0x32/0x3B, errors 0x72, units 0x6A/0x53, measured values
//    0x33 0xE4 0x30 0x34, range 0xCF, interval 0xD6, display 0xBA 0xB9 0xDF, comm 0xE3 0xE2 0xE6,
//    factory reset 0x63/0x38, reboot 0x62. Anything else: NAK 0xFE; unknown bus address: silence.
//    Device jobs (OutputJobs.cs): outputs 0x2D/0x2C, process parameters 0xEB, modes 0xD5 (averaging,
//    calibration environment), air pressure 0x5E/0x5D, min flux 0xCB/0xCA, customer calibration
//    0xCD/0x5F 0xE1/0xE0, auto adjustment 0x89 0x8B/0x8A, freeze time 0x8F/0x8E, jumpers 0xC9/0xC8;
//    after 0xE2 the port takes the new baud rate.
//    Device jobs (SettingJobs.cs): sensor parameters 0x92-0x9D 0x7A-0x7F 0xAC/0xAD, auto recovery 0x91 0x90,
//    media correction 0x9F/0x9E, modes 0xD5, logged data 0x25 (download frames sent by the device),
//    Ethernet 0x26, process parameters 0xEB, production step 0x85/0x84, min/max and consumption
//    counter 0x30/0x39, firmware update 0xF1 (memory block data raw after its frame).
//    Address 0 outside discovery (broadcast): answered by a lone device from its own address.
//  * E2 mode (--e2): the E2 bus adapter with one probe (no address field, payload starts with
//    status 00): 0x5A 0x54 0x52 0x50 0x51 0x55 0x56 0x57 0x58 over customer / output / EuE memory.
//
// Usage: dotnet EE31Device.dll <ptyPath> [configFile] [--e2] [--log]
// Prints "ready" on stdout once the port is open. Log to stderr: --log or EE31DEVICE_LOG=1.
// Stdin (optional): "set <addr|e2> <key> <value>" changes live state (answers "ok"/"error ...");
// "dump" prints one line of state per device ("key=value; key=value; ..."), then "end".
//
// Config file (INI-like; '#' or ';' starts a comment line; keys are case-insensitive):
//   slotms = 30                 (global: spacing of broadcast discovery replies)
//   mode = e2                   (global, same as --e2)
//   [device]                    one section per EE31 device
//   addr = 1                    bus address (default: previous + 1, first 1)
//   product = EE210             product id, answered to discovery as ASCII
//   serial = U-1 / factoryserial = F-1 / slaveserial = S-1
//   fw = 1.2.3  slavefw = 2.0   hwcode = 0x1234   fwids = 0x2000:1.0.0 0x2001:2.1.0
//   name = Kitchen  namemax = 16   comm = 0x09 (0xE3 byte)   protocol = 177 (0xE6; absent = NAK)
//   units = si|us               errors = 5:0x02:0x1234, 9:0x81:0     (errNo:flags:info)
//   value.0 = 23.5              value.2 = 45.1 double   value.3 = 1.5 float:0x01
//                               (data type code sent in 0x33/0x30: float 0x01, double 0x08 by default)
//   range.0 = -40 60            interval.0 = 5:15  (EE31 data type : value)
//   display = 0x20 0x00 0x02    (0xBA bytes, or "none")   displayext = 30 80 50 1  (0xDF)
//   rebootwait = 10             (100 ms steps)
//   keys of the device jobs: see the header comments of OutputJobs.cs and SettingJobs.cs
//   [e2]  adapter = 2.1  type = 16  subtype = 1  fw = 3.2  caps = 0 0 0 0 0x13 0 0  (cust 03..09)
//         serial = P-1  name = Probe  interval = 150 (0.1 s)  factoryserial = F-1  factoryserialaddr = 0xF0
//         value1..value4 = physical value, factor1..4 (default 100 100 1000 1), status = 0
//         cust.<addr> / out.<addr> / eue.<addr> = bytes   (raw memory contents)
// Factory reset (0x63 [00 FF]) restores name, units, intervals, display, errors, the enabled
// value list and the SettingJobs.cs state from the config; 0x38 groups: 1 name, 2 intervals (element = index + 1, 0xFFFF all),
// 3 display, 4 errors, 5 units, 6 enabled values, 0xFFFF all.
using System.Globalization;
using System.IO.Ports;
using System.Text;

static class Program
{
    static bool log;
    static readonly object gate = new();
    static SerialPort port;
    static readonly List<Ee31Device> devices = new();
    static E2Probe probe;
    static int slotMs = 30;
    static (Ee31Device dev, int from, byte cmd)? rawFor;   // a device waiting for raw bytes after a frame

    static int Main(string[] args)
    {
        var pos = new List<string>();
        bool e2 = false;
        log = Environment.GetEnvironmentVariable("EE31DEVICE_LOG") is string ev && ev != "" && ev != "0";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--e2") e2 = true;
            else if (args[i] == "--log") log = true;
            else pos.Add(args[i]);
        }
        if (pos.Count < 1)
        {
            Console.Error.WriteLine("usage: EE31Device <ptyPath> [configFile] [--e2] [--log]");
            return 2;
        }

        try { Setup(pos.Count > 1 ? Config.Read(File.ReadAllLines(pos[1])) : new(), ref e2); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("EE31Device: bad configuration: " + ex.Message);
            return 2;
        }

        port = new SerialPort(pos[0], 9600, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None, DtrEnable = false, RtsEnable = false, WriteTimeout = 2000
        };
        try { port.Open(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"EE31Device: cannot open {pos[0]}: {ex.Message}");
            return 3;
        }
        Console.Out.WriteLine("ready");
        Console.Out.Flush();
        new Thread(StdinLoop) { IsBackground = true }.Start();

        var rx = new List<byte>();
        var buf = new byte[512];
        DateTime lastRx = DateTime.UtcNow;
        int addrLen = e2 ? 0 : 2;
        void DispatchAll()
        {
            while (true)
            {
                if (rawFor is { } rf)   // bytes sent raw right after a frame (0xF1 memory block)
                {
                    if (rx.Count < rf.dev.RawWanted) return;
                    var raw = rx.Take(rf.dev.RawWanted).ToArray();
                    rx.RemoveRange(0, raw.Length);
                    rawFor = null;
                    lock (gate) { Log("RX raw " + raw.Length + " bytes"); if (rf.dev.TakeRaw(raw) is { } r) Send(Frame(rf.from, rf.cmd, r.ack, r.payload)); }
                    continue;
                }
                if (!TryTakeFrame(rx, addrLen, out var frame)) return;
                lock (gate) { if (e2) DispatchE2(frame); else DispatchEe31(frame); }
            }
        }
        try
        {
            while (true)
            {
                int n = port.BytesToRead > 0 ? port.Read(buf, 0, Math.Min(port.BytesToRead, buf.Length)) : 0;
                if (n == 0) Thread.Sleep(2);
                else
                {
                    for (int i = 0; i < n; i++) rx.Add(buf[i]);
                    lastRx = DateTime.UtcNow;
                }
                DispatchAll();
                if (rawFor != null && (DateTime.UtcNow - lastRx).TotalMilliseconds > 100) { Log("raw bytes missing"); rawFor.Value.dev.RawWanted = 0; rawFor = null; }
                // Nothing new for 100 ms (the library writes a frame in one go): what is left
                // cannot complete, so slide by one byte at a time and look again.
                while (rx.Count > 0 && (DateTime.UtcNow - lastRx).TotalMilliseconds > 100)
                {
                    Log("drop " + Hex(rx.Take(1)));
                    rx.RemoveAt(0);
                    DispatchAll();
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
        {
            Console.Error.WriteLine("EE31Device: port closed: " + ex.Message);
            return 3;
        }
    }

    static void Setup(List<(string, Dictionary<string, string>)> sections, ref bool e2)
    {
        var global = sections.FirstOrDefault(s => s.Item1 == "").Item2 ?? new Dictionary<string, string>();
        if (global.TryGetValue("slotms", out var sm)) slotMs = Config.Int(sm);
        if (global.TryGetValue("mode", out var md) && md.Equals("e2", StringComparison.OrdinalIgnoreCase)) e2 = true;
        if (!sections.Any(s => s.Item1 == "device") && sections.Any(s => s.Item1 == "e2")) e2 = true;

        if (e2)
            probe = new E2Probe(sections.FirstOrDefault(s => s.Item1 == "e2").Item2 ?? new Dictionary<string, string>());
        else
        {
            int nextAddr = 1;
            foreach (var s in sections.Where(s => s.Item1 == "device"))
            {
                var d = new Ee31Device(s.Item2, nextAddr);
                devices.Add(d);
                nextAddr = d.Addr + 1;
            }
            if (devices.Count == 0) devices.Add(new Ee31Device(new Dictionary<string, string>(), 1));
        }
    }

    /// <summary>Cuts the first complete frame with a matching sum8 off rx; bad sums slide by one byte.</summary>
    static bool TryTakeFrame(List<byte> rx, int addrLen, out byte[] frame)
    {
        frame = null;
        while (rx.Count >= addrLen + 3)
        {
            int total = addrLen + 2 + rx[addrLen + 1] + 1;
            if (rx.Count < total) return false;
            byte sum = 0;
            for (int i = 0; i < total - 1; i++) sum += rx[i];
            if (sum == rx[total - 1])
            {
                frame = rx.Take(total).ToArray();
                rx.RemoveRange(0, total);
                Log("RX " + Hex(frame));
                return true;
            }
            Log("bad sum, drop " + Hex(rx.Take(1)));
            rx.RemoveAt(0);
        }
        return false;
    }

    static void DispatchEe31(byte[] f)
    {
        int addr = f[0] | (f[1] << 8);
        byte cmd = f[2];
        byte[] p = f.Skip(4).Take(f[3]).ToArray();
        var now = DateTime.UtcNow;
        if (cmd == 0x52 || cmd == 0x3F)
        {
            if (p.Length == 12)
            {
                if (Crc16Modbus(f, f.Length - 3) != (p[10] | (p[11] << 8))) { Log("bad CRC"); return; }
                p = p.Take(10).ToArray();
            }
            bool magic = p.Length == 10 && p[2] == 0xAC && p[3] == 0xEB && p[8] == 0xBE && p[9] == 0xCA;
            int id = p.Length == 10 ? p[4] | (p[5] << 8) : -1;
            if (cmd == 0x3F)
            {
                if (magic && p[6] == 0xAB && p[7] == 0xCD)
                    devices.FirstOrDefault(d => d.Addr == addr)?.ConfirmedIds.Add(id);
                return;   // the confirmation is never answered
            }
            if (p.Length != 0 && !magic) return;
            if (p.Length == 10 && p[7] == 0xB0) return;   // "switch back to native protocol": no reply
            var responders = addr == 0
                ? devices.Where(d => d.SilentUntil <= now && (id < 0 || !d.ConfirmedIds.Contains(id))).OrderBy(d => d.Addr).ToList()
                : devices.Where(d => d.Addr == addr && d.SilentUntil <= now).ToList();
            for (int i = 0; i < responders.Count; i++)
            {
                if (addr == 0) Thread.Sleep(i == 0 ? 5 : slotMs);
                Send(Frame(responders[i].Addr, cmd, 0x06, Encoding.Latin1.GetBytes(responders[i].Product)));
            }
            return;
        }
        // Address 0 outside discovery is a broadcast: a lone device answers it from its own address
        // (several devices stay silent: their replies would collide).
        var dev = addr == 0 ? (devices.Count == 1 ? devices[0] : null) : devices.FirstOrDefault(d => d.Addr == addr);
        if (dev == null || dev.SilentUntil > now) return;
        int from = addr == 0 ? dev.Addr : addr;
        var reply = dev.Handle(cmd, p);   // a null payload: handled, no reply
        if (dev.RawWanted > 0) { rawFor = (dev, from, cmd); return; }   // the reply follows the raw bytes
        if (reply?.payload != null) Send(Frame(from, cmd, reply.Value.ack, reply.Value.payload));
        foreach (var u in dev.TakeUnsolicited()) Send(Frame(from, cmd, u[0], u.Skip(1).ToArray()));   // frames without ack byte, sent by the device
        if (reply?.payload == null) return;
        dev.SwitchBaud(port, cmd, reply.Value.ack, p);
        if (dev.SilenceMs > 0) { dev.SilentUntil = DateTime.UtcNow.AddMilliseconds(dev.SilenceMs); dev.SilenceMs = 0; }
    }

    static void DispatchE2(byte[] f)
    {
        byte cmd = f[0];
        var reply = probe.Handle(cmd, f.Skip(2).Take(f[1]).ToArray());
        if (reply != null) Send(Frame(-1, cmd, reply.Value.ack, reply.Value.payload));
    }

    /// <summary>Reply frame; busAddr &lt; 0 leaves out the address field (E2 adapter).</summary>
    static byte[] Frame(int busAddr, byte cmd, byte ack, byte[] payload)
    {
        var f = new List<byte>();
        if (busAddr >= 0) { f.Add((byte)busAddr); f.Add((byte)(busAddr >> 8)); }
        f.Add(cmd);
        f.Add((byte)(1 + payload.Length));
        f.Add(ack);
        f.AddRange(payload);
        byte sum = 0;
        foreach (var b in f) sum += b;
        f.Add(sum);
        return f.ToArray();
    }

    static void Send(byte[] frame)
    {
        Log("TX " + Hex(frame));
        port.Write(frame, 0, frame.Length);
    }

    /// <summary>CRC-16/MODBUS: reflected polynomial 0xA001, start 0xFFFF.</summary>
    public static ushort Crc16Modbus(byte[] data, int length)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    static void StdinLoop()
    {
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var parts = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            lock (gate)
            {
                if (parts[0] == "dump")
                {
                    foreach (var d in devices) Console.Out.WriteLine(d.Dump());
                    if (probe != null) Console.Out.WriteLine(probe.Dump());
                    Console.Out.WriteLine("end");
                }
                else if (parts[0] == "set" && parts.Length >= 3)
                    Console.Out.WriteLine(ApplySet(parts[1], parts[2], parts.Length > 3 ? parts[3] : "", out var err) ? "ok" : "error " + err);
                else Console.Out.WriteLine("error unknown command");
            }
        }
    }

    /// <summary>stdin "set": changes live state only.</summary>
    static bool ApplySet(string target, string key, string value, out string err)
    {
        err = null;
        try
        {
            if (target == "e2" && probe != null) { probe.Apply(key.ToLowerInvariant(), value); return true; }
            var d = devices.FirstOrDefault(x => x.Addr == Config.Int(target));
            if (d == null) { err = "no device " + target; return false; }
            d.Apply(key.ToLowerInvariant(), value);
            return true;
        }
        catch (Exception ex) { err = ex.Message; return false; }
    }

    public static void Log(string msg)
    {
        if (log) Console.Error.WriteLine($"[EE31Device {DateTime.Now:HH:mm:ss.fff}] {msg}");
    }

    public static string Hex(IEnumerable<byte> b) => string.Join(" ", b.Select(x => x.ToString("X2")));
}

/// <summary>Config file reading and value parsing helpers.</summary>
static class Config
{
    public static List<(string, Dictionary<string, string>)> Read(string[] lines)
    {
        var result = new List<(string, Dictionary<string, string>)> { ("", new Dictionary<string, string>()) };
        foreach (var raw in lines)
        {
            var l = raw.Trim();
            if (l.Length == 0 || l[0] == '#' || l[0] == ';') continue;
            if (l[0] == '[' && l.EndsWith("]")) { result.Add((l.Substring(1, l.Length - 2).Trim().ToLowerInvariant(), new Dictionary<string, string>())); continue; }
            int eq = l.IndexOf('=');
            if (eq < 1) throw new FormatException("config line without '=': " + raw);
            result[^1].Item2[l.Substring(0, eq).Trim().ToLowerInvariant()] = l.Substring(eq + 1).Trim();
        }
        return result;
    }

    public static int Int(string s)
    {
        s = s.Trim();
        return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s, CultureInfo.InvariantCulture);
    }

    public static double Dbl(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    public static string[] Words(string s) => s.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);

    public static byte[] Bytes(string s) => Words(s).Select(w => (byte)Int(w)).ToArray();

    /// <summary>"1.2.3" -> [1, 2, 3], "1.2" -> [1, 2].</summary>
    public static byte[] Version(string s) => s.Split('.').Select(w => (byte)Int(w)).ToArray();

    /// <summary>Zero-padded to at least 16 bytes (serials are read as text up to the first zero).</summary>
    public static byte[] Pad16(string s)
    {
        var b = Encoding.Latin1.GetBytes(s ?? "");
        var r = new byte[Math.Max(16, b.Length)];
        Array.Copy(b, r, b.Length);
        return r;
    }

    public static string Text(byte[] b, int start = 0, int count = -1)
    {
        if (count < 0) count = b.Length - start;
        int end = Array.IndexOf(b, (byte)0, start, count);
        return Encoding.Latin1.GetString(b, start, (end < 0 ? start + count : end) - start);
    }

    /// <summary>EE31 coded data types (0x01 float .. 0x07 boolean), little-endian.</summary>
    public static byte[] Coded(int type, double v) => type switch
    {
        1 => BitConverter.GetBytes((float)v),
        2 => BitConverter.GetBytes((int)Math.Round(v)),
        3 => BitConverter.GetBytes((uint)Math.Round(v)),
        4 => BitConverter.GetBytes((short)Math.Round(v)),
        5 => BitConverter.GetBytes((ushort)Math.Round(v)),
        6 or 7 => new[] { (byte)Math.Round(v) },
        _ => throw new FormatException("unknown EE31 data type " + type)
    };

    public static bool CodedSizeOk(int type, int len) =>
        type is 1 or 2 or 3 ? len == 4 : type is 4 or 5 ? len == 2 : type is 6 or 7 && (len == 1 || len == 2);
}

/// <summary>One measured value: EE31 index, value, data type code, wire width, optional range.</summary>
sealed class MeasuredValue
{
    public double Value;
    public bool IsDouble;
    public byte TypeCode = 1;
    public float? Min, Max;
    public byte[] Bytes() => IsDouble ? BitConverter.GetBytes(Value) : BitConverter.GetBytes((float)Value);
}

/// <summary>One EE31 device on the shared line with its state; Handle answers one request.</summary>
sealed partial class Ee31Device
{
    public readonly Dictionary<string, string> Cfg;   // the configuration = the factory defaults
    public int Addr;
    public string Product = "EE31DEV", UserSerial = "", FactorySerial, SlaveSerial, Name;
    public byte[] Fw = { 1, 0 }, SlaveFw;
    public ushort HwCode = 0x0100;
    public List<byte[]> ExtraFwIds = new();
    public int NameMax = 16;
    public byte Comm = 0x09, Units, RebootWaitLo = 10, RebootWaitHi;
    public int? ProtocolKind;
    public List<byte[]> Errors = new();          // [errNo, flags, infoLo, infoHi]
    public SortedDictionary<byte, MeasuredValue> Values = new();
    public SortedSet<byte> Enabled = new();
    public SortedDictionary<byte, byte[]> Intervals = new();   // index -> [type, value bytes]
    public byte[] Display, DisplayExt;
    public HashSet<int> ConfirmedIds = new();
    public DateTime SilentUntil = DateTime.MinValue;
    public int SilenceMs;

    public Ee31Device(Dictionary<string, string> cfg, int defaultAddr)
    {
        Cfg = cfg;
        Addr = defaultAddr;
        if (!Cfg.Keys.Any(k => k.StartsWith("value.")))
        {
            Values[0] = new MeasuredValue { Value = 23.5 };   // used only when the config lists no values
            Values[2] = new MeasuredValue { Value = 45.0 };
        }
        foreach (var kv in cfg.OrderBy(k => k.Key.StartsWith("value.") ? 0 : 1)) Apply(kv.Key, kv.Value);   // values before ranges
        FactorySerial ??= $"SN{Addr:D6}";
        Reset(0xFFFF);
    }

    /// <summary>Sets one config key on the live state (config file and stdin "set").</summary>
    public void Apply(string key, string v)
    {
        string[] w = Config.Words(v);
        if (key.StartsWith("value."))
        {
            byte idx = (byte)Config.Int(key.Substring(6));
            var mv = Values.TryGetValue(idx, out var old) ? old : new MeasuredValue();
            mv.Value = Config.Dbl(w[0]);
            if (w.Length > 1)
            {
                var t = w[1].Split(':');
                mv.IsDouble = t[0].Equals("double", StringComparison.OrdinalIgnoreCase);
                mv.TypeCode = (byte)(t.Length > 1 ? Config.Int(t[1]) : mv.IsDouble ? 8 : 1);
            }
            if (!Values.ContainsKey(idx)) Enabled.Add(idx);
            Values[idx] = mv;
            return;
        }
        if (key.StartsWith("range."))
        {
            byte idx = (byte)Config.Int(key.Substring(6));
            if (!Values.TryGetValue(idx, out var mv)) throw new FormatException("range for unknown value " + idx);
            mv.Min = (float)Config.Dbl(w[0]);
            mv.Max = (float)Config.Dbl(w[1]);
            return;
        }
        if (key.StartsWith("interval."))
        {
            var t = v.Split(':');
            int type = Config.Int(t[0]);
            Intervals[(byte)Config.Int(key.Substring(9))] = new[] { (byte)type }.Concat(Config.Coded(type, Config.Dbl(t[1]))).ToArray();
            return;
        }
        switch (key)
        {
            case "addr": Addr = Config.Int(v); break;
            case "product": Product = v; break;
            case "serial": UserSerial = v; break;
            case "factoryserial": FactorySerial = v; break;
            case "slaveserial": SlaveSerial = v; break;
            case "fw": Fw = Config.Version(v); break;
            case "slavefw": SlaveFw = Config.Version(v); break;
            case "hwcode": HwCode = (ushort)Config.Int(v); break;
            case "fwids":
                ExtraFwIds = w.Select(x => x.Split(':')).Select(x =>
                {
                    int hw = Config.Int(x[0]);
                    var ver = Config.Version(x[1]).Concat(new byte[3]).Take(3);
                    return new[] { (byte)hw, (byte)(hw >> 8) }.Concat(ver).ToArray();
                }).ToList();
                break;
            case "name": Name = v; break;
            case "namemax": NameMax = Config.Int(v); break;
            case "comm": Comm = (byte)Config.Int(v); break;
            case "protocol": ProtocolKind = v == "" || v == "none" ? null : Config.Int(v); break;
            case "units": Units = (byte)(v.Equals("us", StringComparison.OrdinalIgnoreCase) || v == "1" ? 1 : 0); break;
            case "errors":
                Errors = v.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim().Split(':')).Select(e =>
                {
                    int info = e.Length > 2 ? Config.Int(e[2]) : 0;
                    return new[] { (byte)Config.Int(e[0]), (byte)(e.Length > 1 ? Config.Int(e[1]) : 0), (byte)info, (byte)(info >> 8) };
                }).ToList();
                break;
            case "display": Display = v.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : Config.Bytes(v); break;
            case "displayext": DisplayExt = Config.Bytes(v); break;
            case "rebootwait": { int r = Config.Int(v); RebootWaitLo = (byte)r; RebootWaitHi = (byte)(r >> 8); break; }
            case "enabled": Enabled = new SortedSet<byte>(Config.Bytes(v).Where(Values.ContainsKey)); break;
            default:
                if (!ApplyOutputJobKey(key, v) && !ApplySettingJobKey(key, v)) throw new FormatException("unknown device key " + key);
                break;
        }
    }

    /// <summary>Restores factory defaults of a 0x38 group (0xFFFF = all): built-in default, then the config.</summary>
    bool Reset(int group, int element = 0xFFFF)
    {
        bool all = group == 0xFFFF;
        if (!all && (group < 1 || group > 6)) return false;
        void Again(Func<string, bool> which) { foreach (var kv in Cfg.Where(k => which(k.Key))) Apply(kv.Key, kv.Value); }
        if (all || group == 1) { Name = $"Device {Addr}"; Again(k => k == "name"); }
        if (all || group == 2)
        {
            bool none = !Cfg.Keys.Any(k => k.StartsWith("interval."));
            if (element == 0xFFFF) { Intervals.Clear(); if (none) Intervals[0] = new byte[] { 5, 15, 0 }; Again(k => k.StartsWith("interval.")); }
            else if (Cfg.TryGetValue("interval." + (element - 1), out var iv)) Apply("interval." + (element - 1), iv);
            else if (none && element == 1) Intervals[0] = new byte[] { 5, 15, 0 };
            else return false;
        }
        if (all || group == 3) { Display = new byte[] { 0x20, 0x00 }; DisplayExt = new byte[] { 30, 80, 50, 1 }; Again(k => k == "display" || k == "displayext"); }
        if (all || group == 4) { Errors = new List<byte[]>(); Again(k => k == "errors"); }
        if (all || group == 5) { Units = 0; Again(k => k == "units"); }
        if (all || group == 6) { Enabled = new SortedSet<byte>(Values.Keys); Again(k => k == "enabled"); }
        if (all) ResetSettingJobs();
        return true;
    }

    static (byte ack, byte[] payload)? Ack(params byte[] payload) => (0x06, payload);
    static (byte ack, byte[] payload)? Nak(byte code) => (0x15, new[] { code });

    /// <summary>Answers one request addressed to this device; null = stay silent.</summary>
    public (byte ack, byte[] payload)? Handle(byte cmd, byte[] p)
    {
        switch (cmd)
        {
            case 0x64:   // firmware version [major, minor(, build)]; [01] = slave
                if (p.Length == 0) return Ack(Fw);
                return p[0] == 0x01 && SlaveFw != null ? Ack(SlaveFw) : Nak(0xFC);
            case 0x37:   // firmware ids: [hwLo hwHi major minor build] + further 5-byte entries
                return Ack(new[] { (byte)HwCode, (byte)(HwCode >> 8) }.Concat(Fw.Concat(new byte[3]).Take(3))
                    .Concat(ExtraFwIds.SelectMany(x => x)).ToArray());
            case 0x61:   // serial: none = user, bit 7 factory, bit 0 slave; zero-padded text
            {
                int sel = p.Length > 0 ? p[0] : 0;
                if ((sel & 0x01) != 0) return SlaveSerial == null ? Nak(0xFC) : Ack(Config.Pad16(SlaveSerial));
                return Ack(Config.Pad16((sel & 0x80) != 0 ? FactorySerial : UserSerial));
            }
            case 0x60:   // write factory serial [16 bytes]
                if (p.Length == 0) return Nak(0xFC);
                FactorySerial = Config.Text(p);
                return Ack();
            case 0xF0:   // write user serial [00 00 60, 16 bytes]
                if (p.Length < 4 || p[0] != 0 || p[1] != 0 || p[2] != 0x60) return Nak(0xFC);
                UserSerial = Config.Text(p, 3);
                return Ack();
            case 0x50:   // new bus address [lo hi]; the reply still comes from the old one
                if (p.Length != 2 || (p[0] | (p[1] << 8)) == 0) return Nak(0xFC);
                Addr = p[0] | (p[1] << 8);
                return Ack();
            case 0x32:   // name -> [len, text]
            {
                var b = Encoding.Latin1.GetBytes(Name ?? "");
                return Ack(new[] { (byte)b.Length }.Concat(b).ToArray());
            }
            case 0x3B:   // write name [text, 00]
            {
                string n = Config.Text(p);
                if (n.Length > NameMax) return Nak(0xFC);
                Name = n;
                return Ack();
            }
            case 0x72:   // error list; [n, errNo x n] acknowledges
                if (p.Length == 0)
                    return Errors.Count == 0 ? Ack(0) : Ack(new[] { (byte)Errors.Count }.Concat(Errors.SelectMany(e => e)).ToArray());
                if (p.Length < 1 + p[0]) return Nak(0xFC);
                foreach (var no in p.Skip(1).Take(p[0])) Errors.RemoveAll(e => e[0] == no);
                return Ack();
            case 0x6A: return Ack(Units);
            case 0x53:
                if (p.Length != 1 || p[0] > 1) return Nak(0xFC);
                Units = p[0];
                return Ack();
            case 0x33:   // measured value list [n, (index, type) x n]
                return Ack(new[] { (byte)Enabled.Count }.Concat(Enabled.SelectMany(i => new[] { i, Values[i].TypeCode })).ToArray());
            case 0xE4:   // [00 FF] disable all, [00 idx..] disable, [01 idx..] enable
                if (p.Length < 2 || p[0] > 1) return Nak(0xFC);
                if (p[0] == 0) { if (p.Length == 2 && p[1] == 0xFF) Enabled.Clear(); else foreach (var i in p.Skip(1)) Enabled.Remove(i); }
                else
                {
                    if (p.Skip(1).Any(i => !Values.ContainsKey(i))) return Nak(0xFC);
                    foreach (var i in p.Skip(1)) Enabled.Add(i);
                }
                return Ack();
            case 0x30:   // [(index, type) x k] -> [units, (type, value) x k]; answered in the value's own type
            {
                if (HandleSettingJobs(cmd, p) is { } minMax) return minMax;   // min / max / consumption counter
                if (p.Length == 0 || p.Length % 2 != 0) return Nak(0xFC);
                var r = new List<byte> { Units };
                for (int i = 0; i < p.Length; i += 2)
                {
                    if (!Values.TryGetValue(p[i], out var mv)) return Nak(0xFC);
                    r.Add(mv.TypeCode);
                    r.AddRange(mv.Bytes());
                }
                return Ack(r.ToArray());
            }
            case 0x34:   // [index x k] -> [units, float x k]
            {
                if (p.Length == 0 || p.Any(i => !Values.ContainsKey(i))) return Nak(0xFC);
                return Ack(new[] { Units }.Concat(p.SelectMany(i => BitConverter.GetBytes((float)Values[i].Value))).ToArray());
            }
            case 0xCF:   // range [sel, index] -> [sel, index, min float, max float]
            {
                if (p.Length != 2 || !Values.TryGetValue(p[1], out var mv) || mv.Min == null) return Nak(0xFC);
                return Ack(new[] { p[0], p[1] }.Concat(BitConverter.GetBytes(mv.Min.Value)).Concat(BitConverter.GetBytes(mv.Max.Value)).ToArray());
            }
            case 0xD6:   // interval: read [00, idx] -> [00, idx, type, value]; write [01, idx, type, value]
                if (p.Length == 2 && p[0] == 0)
                    return Intervals.TryGetValue(p[1], out var iv) ? Ack(new byte[] { 0, p[1] }.Concat(iv).ToArray()) : Nak(0xFC);
                if (p.Length >= 4 && p[0] == 1 && Intervals.ContainsKey(p[1]) && Config.CodedSizeOk(p[2], p.Length - 3))
                {
                    Intervals[p[1]] = p.Skip(2).ToArray();
                    return Ack(1, p[1]);
                }
                return Nak(0xFC);
            case 0xBA:   // display: [settings, measurand x n]
                return Display == null ? Nak(0xFE) : Ack(Display);
            case 0xB9:
                if (Display == null) return Nak(0xFE);
                if (p.Length < 1) return Nak(0xFC);
                Display = p.ToArray();
                return Ack();
            case 0xDF:   // read [00] -> [00, interval/100, brightness, contrast, orientation]; write [01, 4 bytes], FF = keep
                if (Display == null) return Nak(0xFE);
                if (p.Length == 1 && p[0] == 0) return Ack(new byte[] { 0 }.Concat(DisplayExt).ToArray());
                if (p.Length != 5 || p[0] != 1) return Nak(0xFC);
                for (int i = 0; i < 4; i++) if (p[i + 1] != 0xFF) DisplayExt[i] = p[i + 1];
                return Ack(1);
            case 0x63:   // factory reset [00 FF]
                if (p.Length != 2 || p[0] != 0 || p[1] != 0xFF) return Nak(0xFC);
                Reset(0xFFFF);
                return Ack();
            case 0x38:   // restore defaults [grpLo grpHi elemLo elemHi]
                if (p.Length != 4) return Nak(0xFC);
                return Reset(p[0] | (p[1] << 8), p[2] | (p[3] << 8)) ? Ack() : Nak(0xFC);
            case 0x62:   // reboot: ACK [00, waitLo, waitHi] (100 ms steps), then silent that long
                SilenceMs = (RebootWaitLo | (RebootWaitHi << 8)) * 100;
                ConfirmedIds.Clear();
                return Ack(0, RebootWaitLo, RebootWaitHi);
            case 0xE3: return Ack(Comm);
            case 0xE2:   // [comm byte, port, change mode]; reply [01] = applied at next power cycle
            {
                if (p.Length < 1) return Nak(0xFC);
                byte c = p[0];
                if ((c & 0x18) == 0 || ((c & 0x80) != 0 ? (c & 0x07) > 3 : (c & 0x07) > 6)) return Nak(0xFC);
                Comm = c;
                return Ack((byte)(p.Length >= 3 && p[2] == 2 ? 1 : 0));
            }
            case 0xE6:
                return ProtocolKind == null ? Nak(0xFE) : Ack((byte)ProtocolKind.Value);
            default:
                if ((HandleOutputJobs(cmd, p) ?? HandleSettingJobs(cmd, p)) is { } job) return job;
                UnknownCount++;
                return Nak(0xFE);
        }
    }

    /// <summary>Requests answered with NAK 0xFE (unknown command) since the start.</summary>
    public int UnknownCount;

    public string Dump() => string.Join("; ", new[]
    {
        $"addr={Addr}", $"product={Product}", $"serial={UserSerial}", $"factoryserial={FactorySerial}", $"fw={string.Join(".", Fw)}",
        $"name={Name}", $"units={(Units == 1 ? "us" : "si")}", $"comm=0x{Comm:X2}",
        $"errors={string.Join(",", Errors.Select(e => $"{e[0]}:0x{e[1]:X2}:{e[2] | (e[3] << 8)}"))}",
        $"enabled={string.Join(" ", Enabled)}", $"display={(Display == null ? "none" : Program.Hex(Display))}",
        $"displayext={Program.Hex(DisplayExt)}", $"unknown={UnknownCount}"
    }.Concat(Intervals.Select(i => $"interval.{i.Key}={Program.Hex(i.Value)}"))
     .Concat(Values.Select(v => $"value.{v.Key}={v.Value.Value.ToString(CultureInfo.InvariantCulture)}")).Concat(OutputJobsDump()).Concat(DumpSettingJobs()));
}

/// <summary>The E2 bus adapter with one probe behind it, backed by three 256-byte memories.</summary>
sealed class E2Probe
{
    readonly byte[] cust = new byte[256], outArea = new byte[256], eue = new byte[256];
    byte adapterMajor = 2, adapterMinor = 1, status;
    int type = 16, subtype = 1, factorySerialAddr = 0xF0;
    readonly double?[] values = new double?[4];
    readonly double[] factors = { 100, 100, 1000, 1 };

    public E2Probe(Dictionary<string, string> cfg)
    {
        cust[0] = 3; cust[1] = 2;                       // firmware 3.2
        cust[7] = 0x13;                                 // GenCfgAvail: serial, name, interval
        WriteText(cust, 0xA0, "P0000001");
        WriteText(cust, 0xB0, "E2 probe");
        cust[0xC6] = 150;                               // 15.0 s
        if (!cfg.Keys.Any(k => k.StartsWith("value"))) { values[0] = 45.0; values[1] = 296.65; }
        foreach (var kv in cfg) Apply(kv.Key, kv.Value);
        if (!cfg.ContainsKey("factoryserial")) WriteText(eue, factorySerialAddr, "F0000001");
    }

    static void WriteText(byte[] mem, int addr, string s)
    {
        Array.Clear(mem, addr, 16);
        var b = Encoding.Latin1.GetBytes(s);
        Array.Copy(b, 0, mem, addr, Math.Min(16, b.Length));
    }

    public void Apply(string key, string v)
    {
        if (key.StartsWith("cust.") || key.StartsWith("out.") || key.StartsWith("eue."))
        {
            var mem = key[0] == 'c' ? cust : key[0] == 'o' ? outArea : eue;
            var b = Config.Bytes(v);
            Array.Copy(b, 0, mem, Config.Int(key.Substring(key.IndexOf('.') + 1)), b.Length);
            return;
        }
        if (key.Length == 6 && key.StartsWith("value") && char.IsDigit(key[5])) { values[key[5] - '1'] = v == "none" ? null : Config.Dbl(v); return; }
        if (key.Length == 7 && key.StartsWith("factor") && char.IsDigit(key[6])) { factors[key[6] - '1'] = Config.Dbl(v); return; }
        switch (key)
        {
            case "adapter": { var ver = Config.Version(v); adapterMajor = ver[0]; adapterMinor = ver.Length > 1 ? ver[1] : (byte)0; break; }
            case "type": type = Config.Int(v); break;
            case "subtype": subtype = Config.Int(v); break;
            case "fw": { var ver = Config.Version(v); cust[0] = ver[0]; cust[1] = ver.Length > 1 ? ver[1] : (byte)0; break; }
            case "caps": Config.Bytes(v).CopyTo(cust, 3); break;
            case "serial": WriteText(cust, 0xA0, v); break;
            case "name": WriteText(cust, 0xB0, v); break;
            case "interval": { int i = Config.Int(v); cust[0xC6] = (byte)i; cust[0xC7] = (byte)(i >> 8); break; }
            case "factoryserialaddr": factorySerialAddr = Config.Int(v); break;
            case "factoryserial": WriteText(eue, factorySerialAddr, v); break;
            case "status": status = (byte)Config.Int(v); break;
            default: throw new FormatException("unknown e2 key " + key);
        }
    }

    byte Avail => (byte)Enumerable.Range(0, 4).Where(i => values[i] != null).Sum(i => 1 << i);

    /// <summary>Measured value as the probe's 16-bit word: value x factor, two's complement when negative.</summary>
    ushort Word(int i)
    {
        double raw = Math.Round((values[i] ?? 0) * factors[i]);
        return raw < 0 ? (ushort)(short)Math.Max(raw, short.MinValue) : (ushort)Math.Min(raw, ushort.MaxValue);
    }

    byte[] Mem(byte code) => code switch
    {
        0x51 or 0x10 => cust, 0x61 or 0x20 => outArea, 0x01 or 0x00 => eue, _ => null
    };

    static (byte ack, byte[] payload)? Ok(params byte[] data) => (0x06, new byte[] { 0 }.Concat(data).ToArray());
    static (byte ack, byte[] payload)? Nak(byte code) => (0x15, new[] { code });

    public (byte ack, byte[] payload)? Handle(byte cmd, byte[] p)
    {
        switch (cmd)
        {
            case 0x5A: return Ok(adapterMajor, adapterMinor);       // adapter version
            case 0x54: return p.Length == 1 ? Ok() : Nak(0xFC);     // bus speed / 50
            case 0x52: return p.Length == 1 ? Ok() : Nak(0xFC);     // supply voltage code
            case 0x50: return p.Length == 3 ? Ok() : Nak(0xFC);     // [80 00 pwd]: WMSA pointer for EuE access
            case 0x51:   // probe control byte -> [00, byte]
            {
                if (p.Length != 1) return Nak(0xFC);
                byte c = p[0];
                switch (c)
                {
                    case 0x11: return Ok((byte)type);
                    case 0x41: return Ok((byte)(type >> 8));
                    case 0x21: return Ok((byte)subtype);
                    case 0x31: return Ok(Avail);
                    case 0x71: return Ok((byte)(status | (~Avail & 0x0F)));
                }
                if (c >= 0x81 && (c & 0x0F) == 0x01)   // 81/91 value 1 low/high .. E1/F1 value 4
                {
                    int n = (c - 0x81) >> 5, hi = ((c - 0x81) >> 4) & 1;
                    return Ok((byte)(Word(n) >> (8 * hi)));
                }
                return Nak(0xFC);
            }
            case 0x55:   // read [memory, addr, count<=64] -> [00, bytes]
            {
                if (p.Length != 3 || Mem(p[0]) == null || p[2] == 0 || p[2] > 64 || p[1] + p[2] > 256) return Nak(0xFC);
                return Ok(Mem(p[0]).Skip(p[1]).Take(p[2]).ToArray());
            }
            case 0x56:   // write [memory, addr, waitMs, data]
            case 0x57:   // write [memory, addr, waitMs, 02, pwd, data] with adapter compare
            {
                int head = cmd == 0x56 ? 3 : 5;
                if (p.Length <= head || Mem(p[0]) == null || p[1] + p.Length - head > 256) return Nak(0xFC);
                Array.Copy(p, head, Mem(p[0]), p[1], p.Length - head);
                return Ok();
            }
            case 0x58:   // [00, mask<<4, interval/10] -> [00, word per requested value, status]
            {
                if (p.Length < 2) return Nak(0xFC);
                int mask = p[1] >> 4;
                var r = new List<byte>();
                for (int i = 0; i < 4; i++)
                    if ((mask & (1 << i)) != 0) { r.Add((byte)Word(i)); r.Add((byte)(Word(i) >> 8)); }
                r.Add((byte)(status | (~Avail & 0x0F)));
                return Ok(r.ToArray());
            }
            default: return Nak(0xFE);
        }
    }

    public string Dump() => string.Join("; ", $"e2 type={type}", $"subtype={subtype}", $"fw={cust[0]}.{cust[1]}",
        $"serial={Config.Text(cust, 0xA0, 16)}", $"name={Config.Text(cust, 0xB0, 16)}", $"interval={cust[0xC6] | (cust[0xC7] << 8)}",
        $"factoryserial={Config.Text(eue, factorySerialAddr, 16)}",
        $"values={string.Join(" ", values.Select(v => v?.ToString(CultureInfo.InvariantCulture) ?? "none"))}");
}
