/*
 * Defines the value holders used by the communication protocol layer: generic bound pairs, a
 * nullable time span wrapper, serial and Ethernet port descriptions, firmware, error and logging
 * records, and internal conditions for hiding views. MinMax, Limit, TimeSpanObj and
 * ComPortSettingsWithPort override Equals and GetHashCode together, so they compare by content and
 * can be used as dictionary keys or found in lists. The other types are mostly plain property
 * bags, and several constructors start them as INVALID, zero or null.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Xml.Serialization;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Pair of bounds compared by value. Its setters are internal, so code outside the assembly can
    /// only set the bounds through the constructor.
    /// </summary>
    public class MinMax<T>
    {
        public T Min { get; internal set; }
        public T Max { get; internal set; }

        public MinMax(T min, T max)
        {
            this.Min = min;
            this.Max = max;
        }

        public override int GetHashCode()
        {
            const int prime = 7;

            // The hash starts at 13 and folds in each part by multiplying by 7. With part hashes 1
            // and 2 it gives (13*7+1)*7+2 = 646, and it wraps on overflow in the default unchecked
            // context.
            int hash = 13;
            hash = (hash * prime) + Min.GetHashCode();
            hash = (hash * prime) + Max.GetHashCode();
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (obj is MinMax<T>)
            {
                MinMax<T> minMax = (MinMax<T>)obj;
                // object.Equals treats two null bounds as equal and never calls Equals on a null
                // instance.
                return object.Equals(minMax.Min, this.Min) && object.Equals(minMax.Max, this.Max);
            }
            return false;
        }
    }

    /// <summary>
    /// Uses the same value equality and hash scheme as MinMax, with the parts named as lower and
    /// upper limits.
    /// </summary>
    public class Limit<T>
    {
        public T Lower { get; internal set; }
        public T Upper { get; internal set; }

        public Limit(T lower, T upper)
        {
            this.Lower = lower;
            this.Upper = upper;
        }

        public override int GetHashCode()
        {
            const int prime = 7;

            int hash = 13;
            hash = (hash * prime) + Lower.GetHashCode();
            hash = (hash * prime) + Upper.GetHashCode();
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (obj is Limit<T>)
            {
                Limit<T> minMax = (Limit<T>)obj;
                return object.Equals(minMax.Lower, this.Lower) && object.Equals(minMax.Upper, this.Upper);
            }
            return false;
        }
    }

    /// <summary>
    /// Wraps a nullable TimeSpan, so an absent duration can still be held as an object and compared
    /// by value.
    /// </summary>
    public class TimeSpanObj
    {
        public TimeSpan? Value { get; internal set; }

        public TimeSpanObj(long ticks)
        {
            this.Value = new TimeSpan(ticks);
        }

        public TimeSpanObj(int hours, int minutes, int seconds)
        {
            // The TimeSpan constructors throw ArgumentOutOfRangeException when the parts add up to
            // more than TimeSpan can hold.
            this.Value = new TimeSpan(hours, minutes, seconds);
        }

        public TimeSpanObj(int days, int hours, int minutes, int seconds)
        {
            this.Value = new TimeSpan(days, hours, minutes, seconds);
        }

        public TimeSpanObj(int days, int hours, int minutes, int seconds, int milliseconds)
        {
            this.Value = new TimeSpan(days, hours, minutes, seconds, milliseconds);
        }

        public TimeSpanObj(TimeSpan? value)
        {
            this.Value = value;
        }

        public override int GetHashCode()
        {
            const int prime = 7;

            int hash = 13;
            // An empty Value hashes to 0, so a wrapper with no duration always hashes to 13*7 =
            // 91.
            hash = (hash * prime) + Value.GetHashCode();
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (obj is TimeSpanObj)
            {
                TimeSpanObj timeSpanObj = (TimeSpanObj)obj;
                // Nullable equality applies here: two empty values are equal, but an empty value
                // never equals a set one.
                return timeSpanObj.Value.Equals(this.Value);
            }
            return false;
        }
    }

    /// <summary>
    /// Couples a setting value with the SettingSource it came from, and both properties stay
    /// writable.
    /// </summary>
    public class SettingWithSource<TData>
    {
        public TData Value { get; set; }
        public SettingSource Source { get; set; }

        public SettingWithSource(TData value, SettingSource source)
        {
            this.Value = value;
            this.Source = source;
        }
    }

    public class PipeDiameterOption
    {
        public string FriendlyName { get; set; }
        public double Value { get; set; }

        public PipeDiameterOption() { }
    }

    public class EthernetConfiguration
    {
        public EthernetConfigurationKind Kind { get; set; }
        public byte[] IPv4 { get; set; }
        public byte[] SubnetMask { get; set; }
        public byte[] Gateway { get; set; }
        public byte[] DNSServer { get; set; }

        public EthernetConfiguration()
        {
            // New configurations start as INVALID, and the four address arrays stay null until
            // they are assigned.
            this.Kind = EthernetConfigurationKind.INVALID;
        }
    }

    /// <summary>
    /// Serial port settings extended with a port name and optional port details. ComPortInfo plays
    /// no part in equality or hashing.
    /// </summary>
    public class ComPortSettingsWithPort : ComPortSettings
    {
        #region PropertiesFields

        public string Port { get; set; }
        public ComPortInfoBase ComPortInfo { get; set; }

        #endregion

        #region Constructor

        public ComPortSettingsWithPort(string port, ComPortSettings cps, ComPortInfoBase comPortInfo = null)
            : base(cps)
        {
            this.Port = port;
            this.ComPortInfo = comPortInfo;
        }

        #endregion

        #region Object Overrides

        public override int GetHashCode()
        {
            // A null Port contributes 0, so settings without a port hash as seven times the base
            // hash.
            return (base.GetHashCode() * 7) + (Port == null ? 0 : Port.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            // For objects of any other type, only the base settings are compared and the port is
            // ignored.
            if (obj is ComPortSettingsWithPort)
            {
                ComPortSettingsWithPort other = (ComPortSettingsWithPort)obj;
                // Ports match when both are null or when they are equal by ordinal string
                // comparison, and the base settings must match as well.
                return ((this.Port == null && other.Port == null)
                    || (this.Port != null && this.Port.Equals(other.Port)))
                    && base.Equals(obj);
            }
            // else:

            return base.Equals(obj);
        }

        #endregion
    }

    public class ComPortInfoBase
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public ComPortInfoBase() { }
    }

    public class ComPortInfoSerial : ComPortInfoBase
    {
        public int PortNumber { get; set; }
        public ComPortInfoSerial() { }
    }

    public class ComPortInfoSerialUsb : ComPortInfoSerial
    {
        public int Vid { get; set; }
        public int Pid { get; set; }
        public bool IsUniAdapter { get; set; }

        public ComPortInfoSerialUsb() { }
    }

    public class MeasurementIntervalData
    {
        public MVClass MVClass { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }

        public MeasurementIntervalData()
        {
            // A new interval starts with no measured value class and a zero-width range from 0 to
            // 0.
            this.MVClass = MVClass.INVALID;
            this.MinValue = 0d;
            this.MaxValue = 0d;
        }
    }

    #region Hide View Conditions

    /// <summary>
    /// Holds the conditions under which a view is hidden. Each string property stays null while its
    /// condition is unset.
    /// </summary>
    internal class HideViewConds
    {
        #region Properties

        /// <summary>
        /// Public field that stays null until the first AddFWVersionRange call. Each pair is an
        /// inclusive from/to version bound, where a null end means that side is open.
        /// </summary>
        public IList<KeyValuePair<uint?, uint?>> FWVersionRanges;
        public string AppCmdLineParams { get; set; }
        public string DisplayModule { get; set; }
        public string EthernetModule { get; set; }
        public bool IfLogDataUnsupported { get; set; }
        public string MeasuredMVClass { get; set; }
        public string BusProtocolKind { get; set; }

        #endregion

        #region Constructor

        public HideViewConds()
        {
            this.FWVersionRanges = null;
            this.AppCmdLineParams = null;
            this.DisplayModule = null;
            this.EthernetModule = null;
            this.IfLogDataUnsupported = false;
            this.MeasuredMVClass = null;
            this.BusProtocolKind = null;
        }

        #endregion

        #region Public Methods

        public void AddFWVersionRange(uint? from, uint? to)
        {
            // Creates the list on first use, so a conditions object with no ranges keeps the field
            // null.
            if (this.FWVersionRanges == null)
            {
                this.FWVersionRanges = new List<KeyValuePair<uint?, uint?>>();
            }

            this.FWVersionRanges.Add(
                new KeyValuePair<uint?, uint?>(
                    from,
                    to)
                );
        }

        /// <summary>
        /// Returns true as soon as any single range contains the version, with both ends checked
        /// inclusively. If no ranges were added, it returns false.
        /// </summary>
        public bool IsInFWVersionRanges(uint version)
        {
            if (this.FWVersionRanges == null)
            {
                return false;
            }
            // else:

            foreach (KeyValuePair<uint?, uint?> keyValue in this.FWVersionRanges)
            {
                uint? from = keyValue.Key;
                uint? to = keyValue.Value;
                bool fromOk = false;
                bool toOk = false;

                if (from.HasValue && (from.Value <= version))
                {
                    fromOk = true;
                }
                if (to.HasValue && (to.Value >= version))
                {
                    toOk = true;
                }

                // For example, range (null, 100) with version 50 sets toOk and has no from, so it
                // matches. Range (200, null) with version 150 sets neither flag, so the loop moves
                // on. A pair with both ends null never sets a flag, so it matches no version.
                if (fromOk && toOk)
                {
                    return true;
                }
                else if (fromOk && (!to.HasValue))
                {
                    return true;
                }
                else if (toOk && (!from.HasValue))
                {
                    return true;
                }
                else
                {
                    continue;
                }
            }
            // else:

            return false;
        }

        #endregion
    }

    #endregion

    /// <summary>
    /// Decimal counts used for formatting a measured value code. A null count means that option is
    /// unset.
    /// </summary>
    internal class MVCodeProps
    {
        public int? FormatOptionalDecimals { get; set; }
        public int? FormatFixedDecimals { get; set; }

        #region Constructor

        public MVCodeProps()
        {
            this.FormatOptionalDecimals = null;
            this.FormatFixedDecimals = null;
        }

        #endregion
    }

    public class FirmwareID
    {
        #region PropertiesFields

        /// <summary>
        /// This is a unique firmware hardware ID.
        /// </summary>
        public ushort HWCode { get; set; }

        /// <summary>
        /// This is the coded firmware version.
        /// </summary>
        public uint FWVersionCoded { get; set; }

        #region Extended props

        /// <summary>
        /// These firmware could be updated to.
        /// </summary>
        public IList<FirmwareUpdateDefinition> FirmwareUpdatePossibleTo { get; protected internal set; }

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// FirmwareUpdatePossibleTo stays null until code in this assembly or a subclass sets it.
        /// </summary>
        public FirmwareID()
        { }

        #endregion
    }

    public class DeviceErrorItem
    {
        #region PropertiesFields

        public int ErrorCode { get; set; }
        public DeviceErrorSeverity Severity { get; set; }
        public int InfoCode { get; set; }
        public bool IsHistoric { get; set; }

        #endregion

        #region Constructor

        public DeviceErrorItem()
        {
            ;
        }

        #endregion
    }

    public class LogSettings
    {
        #region Properties

        public uint SamplingRate { get; set; }

        #endregion

        #region Constructor

        public LogSettings()
        {
            ;
        }

        #endregion
    }

    public class LogStatistic
    {
        #region Properties

        public uint SamplesAvailable { get; set; }
        public uint SamplesMax { get; set; }
        public DateTime OldestSampleTime { get; set; }
        public DateTime NewestSampleTime { get; set; }

        #endregion

        #region Constructor

        public LogStatistic() { }

        #endregion
    }

    public class LogEntry
    {
        #region Properties

        public DateTime TimestampUtc { get; set; }
        public IList<MeasValue> Measvals { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Measvals stays null until it is assigned. TimestampUtc starts at the default DateTime
        /// until then.
        /// </summary>
        public LogEntry()
        { }

        #endregion
    }
}
