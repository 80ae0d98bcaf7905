using System;
using System.Linq;
using System.Xml.XPath;

using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Class for PhysOutput has properties:
    /// Device
    /// Type
    /// PortId
    /// HWPortId.
    /// Code
    /// </summary>
    public abstract class PhysOutput
    {
        #region private fields

        /// <summary>
        /// Holds property Capabilities.
        /// </summary>
        private PhysOutputCapabilities _capabilities;

        /// <summary>
        /// Referenced <see cref="Device"/>.
        /// </summary>
        public Device Device { get; internal set; }

        #endregion private fields

        #region public properties

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public PhysOutputType Type { get; internal set; }

        /// <summary>
        /// Gets the port id.
        /// </summary>
        /// <value>
        /// The port id.
        /// </value>
        public int PortId { get; internal set; }

        /// <summary>
        /// Gets the hardware port id. Sometimes the two analog outputs are controlled with one command block
        /// then the select byte could address both block via one code and following we have two
        /// capabilities blocks which are both inside a container CapabilityBlockNavi.
        /// we have PortId identifing each CapabilityBlockNavi seperately and HWPortId ALWAYS
        /// identifing storage position of control.dll output data.
        /// </summary>
        /// <value>
        /// The hardware port id.
        /// </value>
        public int HWPortId
        {
            get
            {
                // -1 is the unset marker that the constructor field initialiser gives _hWPortId.
                // Reading Capabilities builds the capabilities object on first access, and its
                // LoadCapabilities assigns HWPortId from the "HWPortId" attribute, falling back to
                // PortId. The hash code is thrown away; the call exists only for that side effect.
                if (-1 == _hWPortId)
                {
                    // force load capabilities.
                    int i = Capabilities.GetHashCode();
                }

                // If the output is none of the three known subclasses, Capabilities stays null and
                // the hash-code call above throws a NullReferenceException.
                return _hWPortId;
            }

            internal set
            {
                _hWPortId = value;
            }
        }

        /// <summary>
        /// Gets the measurement value code.
        /// </summary>
        /// <value>
        /// The code.
        /// </value>
        public MVCode Code { get; internal set; }

        public MVVariant Variant { get; internal set; }

        /// <summary>
        /// Gets the probe id.
        /// </summary>
        /// <value>
        /// The probe id.
        /// </value>
        public int ProbeId { get; internal set; }

        /// <summary>
        /// Gets or sets the capabilities.
        /// </summary>
        /// <value>
        /// The capabilities.
        /// </value>
        public PhysOutputCapabilities Capabilities
        {
            get
            {
                // Capabilities are created lazily, on first read. Creating them is not cheap,
                // because the constructor parses the protocol description and then calls back into
                // AttachCapabilities on this output.
                if (null == _capabilities)
                {
                    // These three checks are independent ifs, not else-ifs. They work because a
                    // single output derives from only one of AnalogOutput, RelaisOutput and
                    // PulseOutput. If one of those classes were derived from another, the later
                    // check would overwrite the earlier result.
                    if (this is AnalogOutput)
                    {
                        // The capabilities constructor calls PhysOutput.AttachCapabilities, which
                        // already stores the object in _capabilities. This assignment then stores
                        // the same instance a second time.
                        _capabilities = new AnalogOutputCapabilities(this);
                    }

                    if (this is RelaisOutput)
                    {
                        _capabilities = new RelaisOutputCapabilities(this);
                    }

                    if (this is PulseOutput)
                    {
                        _capabilities = new PulseOutputCapabilities(this);
                    }
                }

                // This returns null for a PhysOutput subclass that is not analog, relay or pulse.
                // Every getter that forwards to Capabilities would then throw.
                return _capabilities;
            }

            private set
            {
                _capabilities = value;
            }
        }

        public bool ShareSIUSSetting { get; internal set; }

        public bool ChangeMayInfluenceOtherOutputs
        {
            get
            {
                return Capabilities.ChangeMayInfluenceOtherOutputs;
            }
        }

        /// <summary>
        /// Variable for internal properties ErrorIndicationMode, summarizes
        /// the three variables ErrorIndicationValue and ErrorIndicationOnValue and ErrorIndicationOffValue
        /// to one attribute. 
        /// </summary>
        public ErrorIndicationMode ErrorIndicationMode { get; internal set; }

        public double ErrorIndicationValue { get; internal set; }

        #endregion public properties

        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PhysOutput"/> class.
        /// </summary>
        /// <param name="device">The parent device.</param>
        /// <param name="type">The type.</param>
        /// <param name="portId">The port id.</param>
        /// <param name="mvCode">The measured value code.</param>
        /// <param name="probeid">The id of the probe.</param>
        public PhysOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, int probeId)
            : this(device, type, portId, mvCode, MVVariant.NO_VALUE, probeId, ErrorIndicationMode.NO_VALUE, double.NaN)
        {
        }

        int _hWPortId = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="PhysOutput"/> class.
        /// </summary>
        /// <param name="device">The parent device.</param>
        /// <param name="type">The type.</param>
        /// <param name="portId">The port id.</param>
        /// <param name="mvCode">The measured value code.</param>
        /// <param name="probeid">The id of the probe.</param>
        public PhysOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, MVVariant mvVariant, int probeId, ErrorIndicationMode errorIndicationMode = ErrorIndicationMode.NO_VALUE, double errorIndicationValue = double.NaN)
        {
            this.Device = device;
            this.Type = type;
            this.PortId = portId;
            this.Code = mvCode;
            this.Variant = mvVariant;
            this.ProbeId = probeId;
            // Capabilities must start as null so that the lazy getter loads them on first use. The
            // setter is private, so only this class can reset them.
            this.Capabilities = null;
            // Every output starts out sharing the unit-system (SIUS) setting. Only internal code
            // can clear this flag afterwards.
            this.ShareSIUSSetting = true;

            this.ErrorIndicationMode = errorIndicationMode;
            this.ErrorIndicationValue = errorIndicationValue;
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// Re-do the capabilities checkings.
        /// </summary>
        /// <param name="capabilities">The capabilities.</param>
        public virtual void AttachCapabilities(PhysOutputCapabilities capabilities)
        {
            // Capabilities are stored before the Ensure calls run, so that Capabilities is already
            // non-null if anything reached from those calls reads it.
            this.Capabilities = capabilities;

            // certain types or codes may be undefined - add them.
            capabilities.EnsureSupportedPhysOutputType(this.Type);
            // Types and Codes must already be filled by LoadCapabilities before this point,
            // because both Ensure methods use them directly.
            capabilities.EnsureSupportedMVCode(this.Code);
            //INFO do NOT use radio-button-code in name! Radio-button
            //     may have more codes which have to be added.
        }

        public virtual void ConvertTo(SIUSUnit siusUnit)
        {
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return "PhysOutput: Type=" + this.Type.ToString()
                + ", PortId=" + this.PortId.ToString()
                + ", HWPortId=" + this.HWPortId.ToString()
                + ", Code: " + this.Code.ToString()
                + ", ProbeId=" + this.ProbeId.ToString();
        }

        #endregion public methods
    }

    /// <summary>
    /// Capabilities of a <see cref="PhysOutput"/>.
    ///
    /// Note: base class holds PhysOutputType and MVCode properties.
    /// </summary>
    public partial class PhysOutputCapabilities
    {
        /// <summary>
        /// Holds property IdForDisplay.
        /// </summary>
        private string _idForDisplay;

        /// <summary>
        /// Holds the name of the background.
        /// </summary>
        private string _background;

        /// <summary>
        /// The device's physical output object.
        /// </summary>
        public PhysOutput PhysOutput { get; private set; }

        /// <summary>
        /// Physical output types to be supported.
        /// </summary>
        public System.Collections.Generic.IList<PhysOutputType> Types { get; private set; }

        /// <summary>
        /// Measurement value codes to be supported.
        /// </summary>
        /// <value>
        /// The measurement value codes.
        /// </value>
        public System.Collections.Generic.IList<MVCode> Codes { get; protected set; }

        /// <summary>
        /// Probe Ids which are supported.
        /// Example: There are two analog sensors in the device, where each has it's own analog input. In that case the devices has
        ///          at least two analog outputs. One is configured to have the min and max of the physical output range of
        ///          the first sensors analog input, the second is configured to have the min and max of the phys. o. r.
        ///          of the second sensors analog input. At first the configured SIUS should define, which sensors data
        ///          should be measured via this analog output - also other settings like IdForDisplay would have to
        ///          dependent on the probe. In the WPF Gui, as far as SIUS-settings-tool is concerned,
        ///          there is one analog output for every probe of the device.
        /// </summary>
        /// <value>
        /// The probe ids.
        /// </value>
        public System.Collections.Generic.IList<int> ProbeIds { get; private set; }

        /// <summary>
        /// Gets the id for display.
        /// </summary>
        /// <value>
        /// The id for display.
        /// </value>
        public string IdForDisplay
        {
            get
            {
                return _idForDisplay;
            }
        }

        /// <summary>
        /// Gets the name of the background formular resource.
        /// </summary>
        /// <value>
        /// The name of the background formular resource.
        /// </value>
        public string Background
        {
            get
            {
                return _background;
            }
        }

        public bool ChangeMayInfluenceOtherOutputs { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PhysOutputCapabilities" /> class.
        ///
        /// Note: Interface user always uses inherited classes - no need to hide this constructor.
        /// </summary>
        /// <param name="physOutput">The device's physical output object.</param>
        public PhysOutputCapabilities(PhysOutput physOutput)
        {
            // PhysOutput must be set before LoadCapabilities, because loading reads its Device and
            // PortId.
            this.PhysOutput = physOutput;

            // LoadCapabilities is virtual and runs inside the base constructor. Derived overrides
            // therefore run before the derived constructor body, so they must create their own
            // collections themselves, as the analog and relay overrides do.
            this.LoadCapabilities(); // load - may or may not change - capabilities for it.

            //INFO do NOT use radio-button-code in name! Radio-button
            //     may have more codes which have to be added.
            this.PhysOutput.AttachCapabilities(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PhysOutputCapabilities" /> class.
        /// </summary>
        /// <param name="source">The source.</param>
        public PhysOutputCapabilities(PhysOutputCapabilities source)
        {
            this.PhysOutput = source.PhysOutput;

            // A copy does not take over the source's loaded values. It reloads everything from the
            // protocol description for the same output, and only the PhysOutput reference comes
            // from the source.
            this.LoadCapabilities(); // load - may or may not change - capabilities for it.

            //INFO do NOT use radio-button-code in name! Radio-button
            //     may have more codes which have to be added.
            this.PhysOutput.AttachCapabilities(this);
        }

        /// <summary>
        /// Ensures the PhysOutputType is inside list Types.
        /// </summary>
        /// <param name="type">The type.</param>
        public void EnsureSupportedPhysOutputType(PhysOutputType type)
        {
            // ensure type is inside the list of supported types.
            if (!this.Types.Contains(type))
            {
                // Types is the List built in LoadCapabilities, so Add is allowed here. If Types
                // were replaced by a read-only list, this line would throw.
                this.Types.Add(type);
            }
        }

        /// <summary>
        /// Ensures the MVCode is inside list Codes.
        /// </summary>
        /// <param name="mvCode">The mv code.</param>
        public void EnsureSupportedMVCode(MVCode mvCode)
        {
            // This fallback is used only when the description lists no supported codes at all. The
            // device's as-measured codes then become the supported set, and the output's own code
            // is added after them. Once Codes holds anything, MVCodesMeasured is ignored.
            if ((0 == this.Codes.Count) && (null != this.PhysOutput.Device.MVCodesMeasured))
            {
                // no capabality exists and there are as-measured-codes - add them if needed.
                foreach (MVCode m in this.PhysOutput.Device.MVCodesMeasured)
                {
                    this.Codes.Add(m);
                }
            }
            // ensure code is inside the list of supported mvcodes.
            if (!this.Codes.Contains(mvCode))
            {
                // The output's current code is always made selectable, even if neither the
                // description nor the measured codes contain it.
                this.Codes.Add(mvCode);
            }
        }

        /// <summary>
        /// Loads the capabilities.
        /// </summary>
        protected virtual void LoadCapabilities()
        {
            //INFO do NOT use radio-button-code in name! Radio-button
            //     may have more codes which have to be added.

            var access = ACommProtBase.getPhysicalOutputSectionNavi(this.PhysOutput.Device, this.PhysOutput.PortId);

            // HWPortId defaults to PortId. It differs only when one hardware command block serves
            // several capability blocks, as described on the HWPortId property.
            this.PhysOutput.HWPortId = access.GetAttributeAsInt32("HWPortId", this.PhysOutput.PortId);
            // The display id falls back to the port id as text. For example, port 2 with no
            // IdForDisplay attribute is shown as "2".
            _idForDisplay = access.GetAttributeAsString("IdForDisplay", null, this.PhysOutput.PortId.ToString());
            _background = access.GetAttributeAsString("Background", null, null);
            this.ChangeMayInfluenceOtherOutputs = access.GetAttributeAsBool("ChangeMayInfluenceOtherOutputs", false);

            // The expected format is a comma-separated list. Each entry is a type name, optionally
            // followed by a range in brackets, for example "U[0..10],I[4..20]".
            string supptypes = access.GetAttribute("SupportedPhysOutputTypes", string.Empty);
            System.Collections.Generic.List<PhysOutputType> suppPOutTypes = new System.Collections.Generic.List<PhysOutputType>();
            // RemoveEmptyEntries drops empty items, but an entry made only of spaces is kept. Such
            // an entry fails Enum.Parse and is silently skipped by the empty catch below.
            foreach (string s in supptypes.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrEmpty(s))
                {
                    try
                    {
                        // The bracketed range is read before the type name is cut off at "[". For
                        // "I[4..20]" this yields the range "4..20" and the type name "I".
                        string sRangeAsString = StringHelper.GetSubstringInsideOf("[", "]", s);
                        // Enum.Parse here is case-sensitive. An unknown name throws, the empty
                        // catch swallows it, and the entry is dropped without any message.
                        PhysOutputType type = (PhysOutputType)Enum.Parse(typeof(PhysOutputType), StringHelper.Truncate(s, "[", true));
                        // The type is added before its range is parsed. If the range text is not a
                        // valid number, the type stays supported, but no PhysRangeLimit entry is
                        // added for it.
                        suppPOutTypes.Add(type);
                        if (this is AnalogOutputCapabilities)
                        {
                            double physLimitMin = 0.0;
                            double physLimitMax = 0.0;
                            // With a bracketed range that does not split into exactly two parts,
                            // for example "[5]", the limit stays 0..0 and is not replaced by the
                            // type's default.
                            if (!string.IsNullOrWhiteSpace(sRangeAsString))
                            {
                                // ".." separates the two bounds. A single negative bound such as
                                // "-5..5" still splits into "-5" and "5".
                                string[] s2a = sRangeAsString.Split(new string[] { ".." }, System.StringSplitOptions.RemoveEmptyEntries);
                                if (2 == s2a.Count())
                                {
                                    physLimitMin = QuaviTra.DataTypeConverter.DoubleConverter.ParseInvariantCulture(s2a[0]);
                                    physLimitMax = QuaviTra.DataTypeConverter.DoubleConverter.ParseInvariantCulture(s2a[1]);
                                }
                            }
                            else
                            {
                                // Types without a bracketed range get these defaults: 0..10 for
                                // voltage (U) and 0..20 for current (I). Any other type gets 0..0.
                                switch (type)
                                {
                                    case PhysOutputType.U:
                                        physLimitMin = 0.0;
                                        physLimitMax = 10.0;
                                        break;
                                    case PhysOutputType.I:
                                        physLimitMin = 0.0;
                                        physLimitMax = 20.0;
                                        break;
                                }
                            }
                            ((AnalogOutputCapabilities)this).PhysRangeLimit.Add(type, new Limit<double>(physLimitMin, physLimitMax));
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Override sections can change or add physical range limits after the defaults above.
            // That is why this runs after the attribute has been parsed.
            if (this is AnalogOutputCapabilities)
            {
                // The delegate is called once for each applicable override section, in the order
                // ForAllApplicableOverrideSections supplies them. Later sections therefore
                // overwrite values set by earlier ones.
                Device.DoLoadOverrides eachOverride = delegate (Device dev, XPathNavigator naviOverride)
                {
                    LoadPhysOutputTypeRanges(dev, naviOverride, ((AnalogOutputCapabilities)this).PhysRangeLimit);
                };

                this.PhysOutput.Device.ForAllApplicableOverrideSections("./PhysOutputTypeRanges", eachOverride);
            }

            // Types is assigned only here, after all parsing. EnsureSupportedPhysOutputType must
            // not run before LoadCapabilities has finished.
            Types = suppPOutTypes;

            // The relay override replaces this set with "SupportedRelaisMVCodes" when that
            // attribute yields at least one code.
            Codes = this.LoadSupportedMVCodes(access, "SupportedMVCodes");

            // Probe ids come from the device-wide Measurement section, not from the output's own
            // section. Every output of the device therefore gets the same list.
            string sProbeIds = this.PhysOutput.Device.XmlDataDeviceCfg.GetAttributeAsString("ProbeIds", "//CommProt/Measurement", string.Empty);
            if (string.IsNullOrEmpty(sProbeIds))
            {
                // A device that declares no probes is treated as having the single probe 1.
                sProbeIds = "1";
            }

            System.Collections.Generic.List<int> suppProbeIds = new System.Collections.Generic.List<int>();
            foreach (string s in sProbeIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrEmpty(s))
                {
                    try
                    {
                        // int.Parse here uses the current culture and throws on whitespace or on
                        // values out of range. A bad entry is skipped, so a list such as "1,x,3"
                        // yields probes 1 and 3.
                        suppProbeIds.Add(int.Parse(s));
                    }
                    catch
                    {
                    }
                }
            }
            ProbeIds = suppProbeIds;
        }

        /// <summary>
        /// Nothing in this file calls SetLimit. It fills MVRangeLimit only for analog capabilities
        /// and does nothing for the other kinds.
        /// </summary>
        private void SetLimit(string limit, System.Collections.Generic.IList<MVCode> foundMVCodes)
        {
            if (this is AnalogOutputCapabilities)
            {
                foreach (MVCode c in foundMVCodes)
                {
                    double lowerLimit = 0;
                    double upperLimit = 0;
                    if(!string.IsNullOrWhiteSpace(limit))
                    {
                        // An explicit "min..max" text is applied to every code in foundMVCodes.
                        // For example, "0..100" gives each listed code the limit 0..100.
                        string[] s2 = limit.Split(new string[] { ".." }, System.StringSplitOptions.RemoveEmptyEntries);
                        // An explicit limit that does not split into exactly two parts leaves 0..0
                        // and does not fall back to the device ranges.
                        if (2 == s2.Count())
                        {
                            lowerLimit = DataTypeConverter.DoubleConverter.ParseInvariantCulture(s2[0]);
                            upperLimit = DataTypeConverter.DoubleConverter.ParseInvariantCulture(s2[1]);
                        }
                    }
                    else
                    {
                        Limit<double> mvLimit;

                        System.Collections.Generic.IDictionary<MVCode, Limit<double>> dict = this.PhysOutput.Device.DeviceMVCodeRanges;
                        // When LimitDefaultMVCodeRangesByPhysOutputSettings is set, the device's
                        // default ranges are used instead of DeviceMVCodeRanges.
                        if (this.PhysOutput.Device.LimitDefaultMVCodeRangesByPhysOutputSettings)
                        {
                            dict = this.PhysOutput.Device.DefaultMVCodeRanges;
                        }
                        // A code that appears in the chosen dictionary takes that Limit instance
                        // as it is. Other codes fall through and get 0..0.
                        if (dict != null && dict.TryGetValue(c, out mvLimit))
                        {
                            ((AnalogOutputCapabilities)this).MVRangeLimit[c] = mvLimit;
                            continue;
                        }
                    }
                    ((AnalogOutputCapabilities)this).MVRangeLimit[c] = new Limit<double>(lowerLimit, upperLimit);
                }
            }
        }

        /// <summary>
        /// Attributes that are missing keep NaN, which means "leave unchanged". An existing limit
        /// is patched per bound, but a new limit is added only when both Min and Max are given.
        /// </summary>
        protected void LoadPhysOutputTypeRanges(Device device, XPathNavigator navi, System.Collections.Generic.IDictionary<PhysOutputType, Limit<double>> physRangeLimit)
        {
            foreach (XPathNavigator child in navi.SelectChildren("PhysOutputTypeRange", System.String.Empty))
            {
                string physOutputType = child.GetAttribute("Type", System.String.Empty);
                string minValue = child.GetAttribute("Min", System.String.Empty);
                string maxValue = child.GetAttribute("Max", System.String.Empty);

                if (!string.IsNullOrEmpty(physOutputType))
                {
                    double min = double.NaN;
                    double max = double.NaN;

                    // Unlike the supported-types parsing, an unknown type name here is not caught,
                    // so it propagates out of LoadCapabilities.
                    PhysOutputType type = (PhysOutputType)Enum.Parse(typeof(PhysOutputType), physOutputType);

                    if (!string.IsNullOrEmpty(minValue))
                    {
                        min = QuaviTra.DataTypeConverter.DoubleConverter.ParseInvariantCulture(minValue);
                    }

                    if (!string.IsNullOrEmpty(maxValue))
                    {

                        max = QuaviTra.DataTypeConverter.DoubleConverter.ParseInvariantCulture(maxValue);
                    }

                    // Limit is changed in place. Whether that instance is shared elsewhere depends
                    // on whether Limit is a class or a struct, which is not shown here. If it were
                    // a struct, these assignments would change only a local copy.
                    if (physRangeLimit.ContainsKey(type))
                    {
                        Limit<double> minMax = physRangeLimit[type];
                        if (!double.IsNaN(min))
                        {
                            // Only Min may be overridden. For example, a default of 0..20 with
                            // Min="4" becomes 4..20.
                            minMax.Lower = min;
                        }

                        if (!double.IsNaN(max))
                        {
                            minMax.Upper = max;
                        }
                    }
                    else if (!double.IsNaN(min) && !double.IsNaN(max))
                    {
                        physRangeLimit.Add(type, new Limit<double>(min, max));
                    }
                }
            }
        }
    }

    /// <summary>
    /// AnalogOutput class - inherited from <see cref="PhysOutput"/> class.
    /// </summary>
    public class AnalogOutput : PhysOutput
    {
        /// <summary>
        /// Gets or sets the physical range.
        /// </summary>
        /// <value>
        /// The physical range.
        /// </value>
        public MinMax<double> PhysRange { get; internal set; }

        /// <summary>
        /// Gets or sets the mv range.
        /// </summary>
        /// <value>
        /// The mv range.
        /// </value>
        public MinMax<double> MVRange { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether this instance has constant physical output value.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has constant physical output value; otherwise, <c>false</c>.
        /// </value>
        public bool HasConstantPhysOutput { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether this instance has constant physical output value activated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has constant physical output value activated, otherwise, <c>false</c>.
        /// </value>
        public bool IsConstantPhysOutputActive { get; internal set; }

        /// <summary>
        /// Gets the constant physical output value.
        /// </summary>
        /// <value>
        /// The constant physical output value.
        /// </value>
        public double ConstantPhysOutputValue { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether this instance has constant mv output value.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has constant mv output value; otherwise, <c>false</c>.
        /// </value>
        public bool HasConstantMeasValOutput { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether this instance has constant measured value output  activated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has constant mv output value activated, otherwise, <c>false</c>.
        /// </value>
        public bool IsConstantMeasValOutputActive { get; internal set; }

        /// <summary>
        /// Gets the container for -> get Constant MeasVal output value.
        /// </summary>
        /// <value>
        /// The constant mv output value.
        /// </value>
        public double ConstantMeasValOutputValue { get; internal set; }

        /// <summary>
        /// Gets or sets the dummy output for outputs that are always used in pairs. Example: Current/Voltage
        /// </summary>
        /// <value>
        /// This is null: If this instance is the dummy output for two output command.
        /// The dummy output.
        /// </value>
        public AnalogOutput DummyOutputForTwoOutputCommand { get; set; }

        /// <summary>
        /// Gets or sets the combined output.
        /// </summary>
        /// <value>
        /// The combined output.
        /// </value>
        public AnalogOutput CombinedOutput { get; set; }

        public bool MayChangeMVCode
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).MayChangeMVCode;
            }
        }

        public bool MayChangePhysOutputType
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).MayChangePhysOutputType;
            }
        }

        public bool SharePhysOutputType
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).SharePhysOutputType;
            }
        }

        public bool MayChangePhysRangeMin
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).MayChangePhysRangeMin;
            }
        }

        public bool MayChangePhysRangeMax
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).MayChangePhysRangeMax;
            }
        }

        public bool MayChangeMVRangeMin
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).MayChangeMVRangeMin;
            }
        }

        public bool MayChangeMVRangeMax
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).MayChangeMVRangeMax;
            }
        }

        public bool MayChangeMVRangeUnit
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).MayChangeMVRangeUnit;
            }
        }

        public bool MayChangeErrorIndicationValue
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).MayChangeErrorIndicationValue;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the error indication value is ignaored and instead
        /// the setting-software automatically calculates the value based on device limits.
        /// </summary>
        /// <value>
        /// <c>true</c> if [error indication value auto]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoErrorIndicationValue
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).AutoErrorIndicationValue;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [error indication off is minimum value].
        /// </summary>
        /// <value>
        /// <c>true</c> if [error indication off is minimum value]; otherwise, <c>false</c>.
        /// </value>
        public bool ErrorIndicationOffIsMinValue
        {
            get
            {
                return ((AnalogOutputCapabilities)this.Capabilities).ErrorIndicationOffIsMinValue;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalogOutput"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="type">The type.</param>
        /// <param name="portId">The port id.</param>
        /// <param name="mvCode">The mv code.</param>
        /// <param name="probeId">The probe id.</param>
        /// <param name="physRange">The physical range.</param>
        /// <param name="mvRange">The mv range.</param>
        public AnalogOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, int probeId, MinMax<double> physRange, MinMax<double> mvRange)
            : this(device, type, portId, mvCode, MVVariant.NO_VALUE, probeId, physRange, mvRange, ErrorIndicationMode.NO_VALUE, double.NaN)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalogOutput" /> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="type">The type.</param>
        /// <param name="portId">The port id.</param>
        /// <param name="mvCode">The mv code.</param>
        /// <param name="probeId">The probe id.</param>
        /// <param name="physRange">The physical range.</param>
        /// <param name="mvRange">The mv range.</param>
        public AnalogOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, MVVariant mvVariant, int probeId, MinMax<double> physRange, MinMax<double> mvRange,
            ErrorIndicationMode errorIndicationMode = ErrorIndicationMode.NO_VALUE, double errorIndicationValue = double.NaN)
            : base(device, type, portId, mvCode, mvVariant, probeId, errorIndicationMode, errorIndicationValue)
        {
            this.PhysRange = physRange;
            // A null MVRange is replaced by 0..0, so ConvertTo and ToString can read Min and Max.
            // PhysRange is not guarded in the same way, so ToString throws if it is null.
            this.MVRange = mvRange == null ? new MinMax<double>(0.0, 0.0) : mvRange;

            // New outputs start with every constant-output feature switched off and with values of
            // 0.
            this.SetConstantOutputProperties(false, false, 0, false, false, 0);
        }


        /// <summary>
        /// This copies all six constant-output settings from otherAout. The values are copied, not
        /// linked.
        /// </summary>
        public void SetConstantOutputProperties(AnalogOutput otherAout)
        {
            this.SetConstantOutputProperties(
                otherAout.HasConstantPhysOutput,
                otherAout.IsConstantPhysOutputActive,
                otherAout.ConstantPhysOutputValue,
                otherAout.HasConstantMeasValOutput,
                otherAout.IsConstantMeasValOutputActive,
                otherAout.ConstantMeasValOutputValue
                );
        }

        /// <summary>
        /// Sets the constant output properties.
        /// </summary>
        /// <param name="hasConstantPhysOutput">if set to <c>true</c> [has constant physical output].</param>
        /// <param name="isConstantPhysOutputActive">if set to <c>true</c> [is constant physical output active].</param>
        /// <param name="constantPhysOutputValue">The constant physical output value.</param>
        /// <param name="hasConstantMeasValOutput">if set to <c>true</c> [has constant measured value output].</param>
        /// <param name="isConstantMeasValOutputActive">if set to <c>true</c> [is constant measured value output active].</param>
        /// <param name="constantMeasValOutputValue">The constant measured value output value.</param>
        public void SetConstantOutputProperties(bool hasConstantPhysOutput, bool isConstantPhysOutputActive,
            double constantPhysOutputValue, bool hasConstantMeasValOutput, bool isConstantMeasValOutputActive,
            double constantMeasValOutputValue)
        {
            this.HasConstantPhysOutput = hasConstantPhysOutput;
            this.IsConstantPhysOutputActive = isConstantPhysOutputActive;
            this.ConstantPhysOutputValue = constantPhysOutputValue;
            this.HasConstantMeasValOutput = hasConstantMeasValOutput;
            this.IsConstantMeasValOutputActive = isConstantMeasValOutputActive;
            this.ConstantMeasValOutputValue = constantMeasValOutputValue;
        }

        /// <summary>
        /// Re-do the capabilities checkings.
        /// </summary>
        /// <param name="capabilities">The capabilities.</param>
        public override void AttachCapabilities(PhysOutputCapabilities capabilities)
        {
            base.AttachCapabilities(capabilities);
        }

        public override void ConvertTo(SIUSUnit siusUnit)
        {
            QuaviTra.Measurement.Conversions conversions = QuaviTra.Measurement.Conversions.Instance;
            MVCode orgMVCode = this.Code;
            // Min, Max and, further down, the constant value are converted as absolute values,
            // which is why the last argument is false. The relay hysteresis, by contrast, is
            // converted as a difference.
            MeasValue mvRangeMin = conversions.ConvertMeasValueToUnitSystem(new MeasValue(orgMVCode, MVOrigin.device, this.MVRange.Min, false), siusUnit);
            MeasValue mvRangeMax = conversions.ConvertMeasValueToUnitSystem(new MeasValue(orgMVCode, MVOrigin.device, this.MVRange.Max, false), siusUnit);
            // Conversion is detected by a change of code. If the unit system keeps the code, the
            // range and the constant value stay untouched.
            if (orgMVCode != mvRangeMin.Code)
            {
                // Code is replaced only after the old code has been captured in orgMVCode. The
                // constant value below must still be converted from the original code.
                this.Code = mvRangeMin.Code;
                this.MVRange = new MinMax<double>(mvRangeMin.Value, mvRangeMax.Value);
                if (this.HasConstantMeasValOutput)
                {
                    MeasValue mvConstant = conversions.ConvertMeasValueToUnitSystem(new MeasValue(orgMVCode, MVOrigin.device, this.ConstantMeasValOutputValue, false), siusUnit);
                    this.ConstantMeasValOutputValue = mvConstant.Value;
                }
            }

            // The combined output is converted even when this output's own code did not change. If
            // two outputs referenced each other as CombinedOutput, this would recurse without end.
            if (this.CombinedOutput != null)
            {
                this.CombinedOutput.ConvertTo(siusUnit);
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return "AnalogOutput: Type=" + this.Type.ToString()
                + ", PortId=" + this.PortId.ToString()
                + ", Code: " + this.Code.ToString()
                + ", ProbeId=" + this.ProbeId.ToString()
                + ", PhysRangeMin=" + this.PhysRange.Min.ToString()
                + ", PhysRangeMax=" + this.PhysRange.Max.ToString()
                + ", MVRangeMin=" + this.MVRange.Min.ToString()
                + ", MVRangeMax=" + this.MVRange.Max.ToString();
        }
    }

    /// <summary>
    /// AnalogOutputCapabilities class - inherited from <see cref="PhysOutputCapabilities"/> class.
    /// </summary>
    public class AnalogOutputCapabilities : PhysOutputCapabilities
    {
        /// <summary>
        /// Holds property ShowCombinedWithHWPortId.
        /// </summary>
        private int _showCombinedWithHWPortId;

        /// <summary>
        /// Holds property MayChangeMVCode.
        /// </summary>
        private bool _mayChangeMVCode;

        /// <summary>
        /// Holds property MayChangePhysOutputType.
        /// </summary>
        private bool _mayChangePhysOutputType;

        /// <summary>
        /// Holds property SharePhysOutputType.
        /// </summary>
        private bool _sharePhysOutputType;

        /// <summary>
        /// Holds property MayChangePhysRangeMin.
        /// </summary>
        private bool _mayChangePhysRangeMin;

        /// <summary>
        /// Holds property MayChangePhysRangeMax.
        /// </summary>
        private bool _mayChangePhysRangeMax;

        /// <summary>
        /// Holds property MayChangeMVRangeMin.
        /// </summary>
        private bool _mayChangeMVRangeMin;

        /// <summary>
        /// Holds property MayChangeMVRangeMax.
        /// </summary>
        private bool _mayChangeMVRangeMax;

        /// <summary>
        /// Holds property MayChangeMVRangeUnit.
        /// </summary>
        private bool _mayChangeMVRangeUnit;

        /// <summary>
        /// Holds property MayChangeErrorIndicationValue.
        /// </summary>
        private bool _mayChangeErrorIndicationValue;

        /// <summary>
        /// Holds property AutoErrorIndicationValue.
        /// </summary>
        private bool _autoErrorIndicationValue;

        /// <summary>
        /// Gets or sets the limits of physical ranges.
        /// </summary>
        /// <value>
        /// The physical range limits.
        /// </value>
        public System.Collections.Generic.IDictionary<PhysOutputType, Limit<double>> PhysRangeLimit { get; private set; }

        /// <summary>
        /// Gets or sets the limits of MVCode ranges.
        /// </summary>
        /// <value>
        /// The MVCode range limits.
        /// </value>
        public System.Collections.Generic.IDictionary<MVCode, Limit<double>> MVRangeLimit { get; private set; }

        /// <summary>
        /// Gets the show combined with hardware port identifier.
        /// </summary>
        /// <value>
        /// The show combined with hardware port identifier.
        /// </value>
        public int ShowCombinedWithHWPortId
        {
            get
            {
                return _showCombinedWithHWPortId;
            }
        }

        /// <summary>
        /// Gets a value indicating whether we may change the mv code.
        /// This means, that one analog output can be one of different possible mv codes.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change mv].
        /// </value>
        public bool MayChangeMVCode
        {
            get
            {
                return _mayChangeMVCode;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [may change physical range].
        /// This means we may choose between different physical outputs based on the output types, like 0-10 V or 0-20 mA or whatever.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change physical range]; otherwise, <c>false</c>.
        /// </value>
        public bool MayChangePhysOutputType
        {
            get
            {
                return _mayChangePhysOutputType;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [share physical output type] with parallel outputs.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [share physical output type]; otherwise, <c>false</c>.
        /// </value>
        public bool SharePhysOutputType
        {
            get
            {
                return _sharePhysOutputType;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [may change physical range minimum].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change physical range minimum]; otherwise, <c>false</c>.
        /// </value>
        public bool MayChangePhysRangeMin
        {
            get
            {
                return _mayChangePhysRangeMin;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [may change physical range maximum].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change physical range maximum]; otherwise, <c>false</c>.
        /// </value>
        public bool MayChangePhysRangeMax
        {
            get
            {
                return _mayChangePhysRangeMax;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [may change mv range minimum].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change mv range minimum]; otherwise, <c>false</c>.
        /// </value>
        public bool MayChangeMVRangeMin
        {
            get
            {
                return _mayChangeMVRangeMin;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [may change mv range maximum].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change mv range maximum]; otherwise, <c>false</c>.
        /// </value>
        public bool MayChangeMVRangeMax
        {
            get
            {
                return _mayChangeMVRangeMax;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [may change mv range unit].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change mv range unit]; otherwise, <c>false</c>.
        /// </value>
        public bool MayChangeMVRangeUnit
        {
            get
            {
                return _mayChangeMVRangeUnit;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [may change error indication value].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change error indication value]; otherwise, <c>false</c>.
        /// </value>
        public bool MayChangeErrorIndicationValue
        {
            get
            {
                return _mayChangeErrorIndicationValue;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the error indication value is ignaored and instead
        /// the setting-software automatically calculates the value based on device limits.
        /// </summary>
        /// <value>
        /// <c>true</c> if [error indication value auto]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoErrorIndicationValue
        {
            get
            {
                return _autoErrorIndicationValue;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [error indication off is minimum value].
        /// </summary>
        /// <value>
        /// <c>true</c> if [error indication off is minimum value]; otherwise, <c>false</c>.
        /// </value>
        public bool ErrorIndicationOffIsMinValue { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalogOutputCapabilities" /> class.
        /// </summary>
        /// <param name="physOutput">The device's physical output object.</param>
        public AnalogOutputCapabilities(PhysOutput physOutput)
            : base(physOutput)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalogOutputCapabilities" /> class.
        /// </summary>
        /// <param name="source">The source.</param>
        public AnalogOutputCapabilities(PhysOutputCapabilities source)
            : base(source)
        {
        }

        /// <summary>
        /// Loads the capabilities.
        /// </summary>
        protected override void LoadCapabilities()
        {
            // Both dictionaries must exist before base.LoadCapabilities, because that method adds
            // physical range limits to PhysRangeLimit while it runs.
            this.PhysRangeLimit = new System.Collections.Generic.Dictionary<PhysOutputType, Limit<double>>();
            this.MVRangeLimit = new System.Collections.Generic.Dictionary<MVCode, Limit<double>>();

            // This runs inside the base constructor, so the fields assigned below are filled
            // before the AnalogOutputCapabilities constructor body runs.
            base.LoadCapabilities();

            var access = ACommProtBase.getPhysicalOutputSectionNavi(this.PhysOutput.Device, this.PhysOutput.PortId);

            // -1 means the output is not shown combined with another hardware port.
            _showCombinedWithHWPortId = access.GetAttributeAsInt32("ShowCombinedWithHWPortId", -1);
            _mayChangeMVCode = access.GetAttributeAsBool("MayChangeMVCode", false);
            _mayChangePhysOutputType = access.GetAttributeAsBool("MayChangePhysOutputType", false);
            _sharePhysOutputType = access.GetAttributeAsBool("SharePhysOutputType", false);
            _mayChangePhysRangeMin = access.GetAttributeAsBool("MayChangePhysRangeMin", false);
            _mayChangePhysRangeMax = access.GetAttributeAsBool("MayChangePhysRangeMax", false);
            _mayChangeMVRangeMin = access.GetAttributeAsBool("MayChangeMVRangeMin", false);
            _mayChangeMVRangeMax = access.GetAttributeAsBool("MayChangeMVRangeMax", false);
            _mayChangeMVRangeUnit = access.GetAttributeAsBool("MayChangeMVRangeUnit", false);
            _mayChangeErrorIndicationValue = access.GetAttributeAsBool("MayChangeErrorIndicationValue", false);
            // The attribute name is "AutoCalculateErrorIndicationValue", which differs from the
            // property name.
            _autoErrorIndicationValue = access.GetAttributeAsBool("AutoCalculateErrorIndicationValue", false);
            this.ErrorIndicationOffIsMinValue = access.GetAttributeAsBool("ErrorIndicationOffIsMinValue", false);
        }
    }

    /// <summary>
    /// Relais output.
    /// </summary>
    public class RelaisOutput : PhysOutput
    {
        /// <summary>
        /// Gets or sets the normal state.
        /// </summary>
        /// <value>
        /// The normal state.
        /// </value>
        public RelaisNormalState NormalState { get; internal set; }

        /// <summary>
        /// Gets or sets the mode.
        /// </summary>
        /// <value>
        /// The mode.
        /// </value>
        public RelaisMode Mode { get; internal set; }

        /// <summary>
        /// Gets or sets the mv range.
        /// </summary>
        /// <value>
        /// The mv range.
        /// </value>
        public MinMax<double> MVRange { get; internal set; }

        /// <summary>
        /// Gets or sets the switch point1.
        /// </summary>
        /// <value>
        /// The switch point1.
        /// </value>
        public double SwitchPoint1 { get; set; }

        /// <summary>
        /// Gets or sets the hysteresis1.
        /// </summary>
        /// <value>
        /// The hysteresis1.
        /// </value>
        public double Hysteresis1 { get; set; }

        /// <summary>
        /// Gets or sets the switch point2.
        /// </summary>
        /// <value>
        /// The switch point2.
        /// </value>
        public double SwitchPoint2 { get; set; }

        /// <summary>
        /// Gets or sets the hysteresis2.
        /// </summary>
        /// <value>
        /// The hysteresis2.
        /// </value>
        public double Hysteresis2 { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PhysOutput"/> class.
        /// </summary>
        /// <param name="device">The parent device.</param>
        /// <param name="type">The type.</param>
        /// <param name="portId">The port id.</param>
        /// <param name="mvCode">The measured value code.</param>
        /// <param name="probeid">The id of the probe.</param>
        public RelaisOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, int probeId, RelaisNormalState? normalState, RelaisMode? mode)
            : this(device, type, portId, mvCode, MVVariant.NO_VALUE, probeId, normalState, mode, ErrorIndicationMode.NO_VALUE, double.NaN)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelaisOutput" /> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="type">The type.</param>
        /// <param name="portId">The port id.</param>
        /// <param name="mvCode">The mv code.</param>
        /// <param name="probeId">The probe id.</param>
        public RelaisOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, MVVariant mvVariant, int probeId, RelaisNormalState? normalState, RelaisMode? mode,
            ErrorIndicationMode errorIndicationMode = ErrorIndicationMode.NO_VALUE, double errorIndicationValue = double.NaN)
            : base(device, type, portId, mvCode, mvVariant, probeId, errorIndicationMode, errorIndicationValue)
        {
            // The section for this output is read directly here. Defaults are looked up only when
            // the caller passes null.
            var access = ACommProtBase.getPhysicalOutputSectionNavi(device, portId);

            if (!normalState.HasValue)
            {
                RelaisNormalState relaisState;
                // This parse ignores case. A missing or unknown attribute falls back to
                // NormallyOpen.
                if (!Enum.TryParse<RelaisNormalState>(access.GetAttribute("DefaultRelaisNormalState", String.Empty), true, out relaisState))
                {
                    relaisState = RelaisNormalState.NormallyOpen;
                }
                normalState = relaisState;
            }

            if (!mode.HasValue)
            {
                RelaisMode relaisMode;
                // A missing or unknown DefaultRelaisMode falls back to Hysteresis mode.
                if (!Enum.TryParse<RelaisMode>(access.GetAttribute("DefaultRelaisMode", String.Empty), true, out relaisMode))
                {
                    relaisMode = RelaisMode.Hysteresis;
                }
                mode = relaisMode;
            }

            this.NormalState = normalState.Value;
            this.Mode = mode.Value;
            // NaN marks switch points and hysteresis values that have not been set. ConvertTo
            // passes NaN through the conversion.
            this.SwitchPoint1 = double.NaN;
            this.Hysteresis1 = double.NaN;
            this.SwitchPoint2 = double.NaN;
            this.Hysteresis2 = double.NaN;
        }

        public override void ConvertTo(SIUSUnit siusUnit)
        {
            QuaviTra.Measurement.Conversions conversions = QuaviTra.Measurement.Conversions.Instance;
            MVCode orgMVCode = this.Code;
            MeasValue switchPoint1 = conversions.ConvertMeasValueToUnitSystem(new MeasValue(orgMVCode, MVOrigin.device, this.SwitchPoint1, false), siusUnit);
            // Hysteresis is converted as a difference (the flag is true), so any offset in the
            // unit conversion is not applied to it. For example, with a temperature conversion
            // from °C to °F, a hysteresis of 2 becomes 3.6, not 35.6.
            MeasValue switchPointHysteresis1 = conversions.ConvertMeasValueToUnitSystem(new MeasValue(orgMVCode, MVOrigin.device, this.Hysteresis1, true), siusUnit);
            MeasValue switchPoint2 = conversions.ConvertMeasValueToUnitSystem(new MeasValue(orgMVCode, MVOrigin.device, this.SwitchPoint2, false), siusUnit);
            MeasValue switchPointHysteresis2 = conversions.ConvertMeasValueToUnitSystem(new MeasValue(orgMVCode, MVOrigin.device, this.Hysteresis2, true), siusUnit);
            // Only the result for SwitchPoint1 decides whether a conversion happened. All four
            // values are assumed to share its new code.
            if (orgMVCode != switchPoint1.Code)
            {
                this.Code = switchPoint1.Code;
                this.SwitchPoint1 = switchPoint1.Value;

                this.Hysteresis1 = switchPointHysteresis1.Value;

                this.SwitchPoint2 = switchPoint2.Value;
                this.Hysteresis2 = switchPointHysteresis2.Value;
            }
        }
    }

    /// <summary>
    /// RelaisOutputCapabilities class - inherited from <see cref="PhysOutputCapabilities"/> class.
    /// </summary>
    public class RelaisOutputCapabilities : PhysOutputCapabilities
    {
        /// <summary>
        /// Holds wether or not the relais mode may be changed.
        /// </summary>
        private bool _mayChangeRelaisMode;

        /// <summary>
        /// Holds wether or not the relais normal state may be changed.
        /// </summary>
        private bool _mayChangeRelaisNormalState;

        /// <summary>
        /// Holds wether or not the relais window' hysteresis may be changed.
        /// </summary>
        private bool _mayChangeRelaisWindowHysteresis;

        /// <summary>
        /// Gets or sets wether or not the relais has to be set to via hysteresis in percent.
        /// </summary>
        /// <value>
        /// The hysteresis in percent.
        /// </value>
        public bool HysteresisInPercent { get; set; }

        /// <summary>
        /// Gets or sets a value to indicate whether the mv range is shown.
        /// </summary>
        /// <value>
        /// The mode.
        /// </value>
        public bool ShowMVRange { get; set; }

        /// <summary>
        /// Gets or sets the mode.
        /// </summary>
        /// <value>
        /// The mode.
        /// </value>
        public bool ShowRelaisMode { get; set; }
        /// <summary>
        /// Gets or sets the normal state.
        /// </summary>
        /// <value>
        /// The normal state.
        /// </value>
        public bool ShowRelaisNormalState { get; set; }

        /// <summary>
        /// Gets or sets the normal state.
        /// </summary>
        /// <value>
        /// The normal state.
        /// </value>
        public System.Collections.Generic.IList<RelaisNormalState> NormalStates { get; private set; }

        /// <summary>
        /// Gets or sets the mode.
        /// </summary>
        /// <value>
        /// The mode.
        /// </value>
        public System.Collections.Generic.IList<RelaisMode> Modes { get; private set; }

        /// <summary>
        /// Gets a value indicating whether we may change the relais mode.
        /// This means, that one relais output can be one of different possible relais modes.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change mv].
        /// </value>
        public bool MayChangeRelaisMode
        {
            get
            {
                return _mayChangeRelaisMode;
            }
        }

        /// <summary>
        /// Gets a value indicating whether we may change the relais normal state.
        /// This means, that one relais output can be one of different possible normal states.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change mv].
        /// </value>
        public bool MayChangeRelaisNormalState
        {
            get
            {
                return _mayChangeRelaisNormalState;
            }
        }

        /// <summary>
        /// Gets a value indicating whether we may change the relais window Hysteresis.
        /// This means, that the relais has a hysteresis window which may be changed but which it also has
        /// some other upper and lower hyteesis-window functionality which is changed with the first
        /// hysteresis value.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [may change mv].
        /// </value>
        public bool MayChangeRelaisWindowHysteresis
        {
            get
            {
                return _mayChangeRelaisWindowHysteresis;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelaisOutputCapabilities" /> class.
        /// </summary>
        /// <param name="physOutput">The device's physical output object.</param>
        public RelaisOutputCapabilities(PhysOutput physOutput)
            : base(physOutput)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelaisOutputCapabilities" /> class.
        /// </summary>
        /// <param name="source">The source.</param>
        public RelaisOutputCapabilities(PhysOutputCapabilities source)
            : base(source)
        {
        }

        /// <summary>
        /// Loads the capabilities.
        /// </summary>
        protected override void LoadCapabilities()
        {
            // Both lists are created before the base load runs, as in the analog override. They
            // are then replaced with the parsed lists below.
            this.NormalStates = new System.Collections.Generic.List<RelaisNormalState>();
            this.Modes = new System.Collections.Generic.List<RelaisMode>();

            base.LoadCapabilities();

            var access = ACommProtBase.getPhysicalOutputSectionNavi(this.PhysOutput.Device, this.PhysOutput.PortId);

            // Relay-specific codes take priority over "SupportedMVCodes" only when this attribute
            // yields at least one code. If it yields none, the general list stays in place.
            System.Collections.Generic.IList<MVCode> supCodes = this.LoadSupportedMVCodes(access, "SupportedRelaisMVCodes");
            if ((null != supCodes) && (0 != supCodes.Count))
            {
                Codes = supCodes;
            }

            // load relaisNormalState
            string supportedNormalStates = access.GetAttribute("SupportedRelaisNormalStates", string.Empty);
            System.Collections.Generic.IList<RelaisNormalState> addNormalStates = new System.Collections.Generic.List<RelaisNormalState>();
            foreach (string s in supportedNormalStates.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrEmpty(s))
                {
                    try
                    {
                        // Enum.Parse is case-sensitive here, although the default attribute in the
                        // RelaisOutput constructor is parsed case-insensitively. Entries that fail
                        // are skipped silently.
                        RelaisNormalState plS = (RelaisNormalState)Enum.Parse(typeof(RelaisNormalState), s);
                        addNormalStates.Add(plS);
                    }
                    catch
                    {
                    }
                }
            }
            this.NormalStates = addNormalStates;

            // load mode
            string supportedModes = access.GetAttribute("SupportedRelaisModes", string.Empty);
            System.Collections.Generic.IList<RelaisMode> addRelaisModes = new System.Collections.Generic.List<RelaisMode>();
            foreach (string s in supportedModes.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrEmpty(s))
                {
                    try
                    {
                        RelaisMode plS = (RelaisMode)Enum.Parse(typeof(RelaisMode), s);
                        addRelaisModes.Add(plS);
                    }
                    catch
                    {
                    }
                }
            }
            this.Modes = addRelaisModes;

            // Unlike the MayChange flags, these four display and percent flags default to true
            // when the attribute is missing.
            this.HysteresisInPercent = access.GetAttributeAsBool("RelaisHysteresisInPercent", true);
            this.ShowMVRange = access.GetAttributeAsBool("ShowRelaisMVRange", true);
            this.ShowRelaisMode = access.GetAttributeAsBool("ShowRelaisMode", true);
            this.ShowRelaisNormalState = access.GetAttributeAsBool("ShowRelaisNormalState", true);
            _mayChangeRelaisMode = access.GetAttributeAsBool("MayChangeRelaisMode", false);
            _mayChangeRelaisNormalState = access.GetAttributeAsBool("MayChangeRelaisNormalState", false);
            _mayChangeRelaisWindowHysteresis = access.GetAttributeAsBool("MayChangeRelaisWindowHysteresis", false);
        }
    }

    /// <summary>
    /// Pulse output.
    /// </summary>
    /// <seealso cref="QuaviTra.CommProt.PhysOutput" />
    public class PulseOutput : PhysOutput
    {
        /// <summary>
        /// Gets or sets the width of the pulse.
        /// </summary>
        /// <value>
        /// The width of the pulse.
        /// </value>
        public double PulseWidth { get; set; }

        /// <summary>
        /// Gets or sets the weight of the pulse.
        /// </summary>
        /// <value>
        /// The weight of the pulse.
        /// </value>
        public double PulseWeight { get; set; }

        /// <summary>
        /// Gets or sets the mv range.
        /// </summary>
        /// <value>
        /// The mv range.
        /// </value>
        public MinMax<double> MVRange { get; internal set; }

        /// <summary>
        /// Gets or sets the normal state.
        /// </summary>
        /// <value>
        /// The normal state.
        /// </value>
        public RelaisNormalState NormalState { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PulseOutput"/> class.
        /// </summary>
        /// <param name="device">The parent device.</param>
        /// <param name="type">The type.</param>
        /// <param name="portId">The port id.</param>
        /// <param name="mvCode">The measured value code.</param>
        /// <param name="probeid">The id of the probe.</param>
        public PulseOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, int probeId, RelaisNormalState? normalState)
            : this(device, type, portId, mvCode, MVVariant.NO_VALUE, probeId, normalState, ErrorIndicationMode.NO_VALUE, double.NaN)
        {
        }

        /// <summary>
        /// This works like the relay constructor, but reads "DefaultPulseNormalState" for the
        /// default normal state and has no mode.
        /// </summary>
        public PulseOutput(Device device, PhysOutputType type, int portId, MVCode mvCode, MVVariant mvVariant, int probeId, RelaisNormalState? normalState, ErrorIndicationMode errorIndicationMode = ErrorIndicationMode.NO_VALUE, double errorIndicationValue = double.NaN)
            : base(device, type, portId, mvCode, mvVariant, probeId, errorIndicationMode, errorIndicationValue)
        {
            var access = ACommProtBase.getPhysicalOutputSectionNavi(device, portId);

            if (!normalState.HasValue)
            {
                RelaisNormalState relaisState;
                if (!Enum.TryParse<RelaisNormalState>(access.GetAttribute("DefaultPulseNormalState", String.Empty), true, out relaisState))
                {
                    relaisState = RelaisNormalState.NormallyOpen;
                }
                normalState = relaisState;
            }

            this.NormalState = normalState.Value;
            // NaN marks a pulse width and weight that have not been set. PulseOutput has no
            // ConvertTo override, so a conversion leaves all of its values unchanged.
            this.PulseWidth = double.NaN;
            this.PulseWeight = double.NaN;
        }
    }
}
