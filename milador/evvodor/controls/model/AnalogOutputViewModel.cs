/*
 * Holds one analog output's settings as editable values. The constructor copies the measured-value
 * range, physical range, constant-output switches and values, and error value out of the library
 * output, and for a combined output the same values from its second output. save hands all of
 * them, with SourceProbeId and SelectedCode, to AnalogOutput.Save. The capability flags are not
 * copied but read from the library output on each get. Between construction and save the edited
 * values live only in this object.
 */
using AnalogOutput = milador.evvodor.connection.model.AnalogOutput;
using PhysOutput = milador.evvodor.connection.model.PhysOutput;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Row of an analog output (AnalogOutputControl): measured value range, output range, constant
    /// output and error value; for a combined output also those of its second (_Sub) output.
    /// </summary>
    public class AnalogOutputViewModel : PhysOutputViewModel
    {
        /// <summary>
        /// Kept for the capability getters and for save; its CommProtAnalogOutput also supplies
        /// Variant and ErrorIndicationMode, which save passes on unchanged.
        /// </summary>
        private readonly AnalogOutput _output;

        /// <summary>
        /// Without an original output the base receives null.
        /// </summary>
        public AnalogOutputViewModel(AnalogOutput output)
            : this(output, null)
        {
        }

        /// <summary>
        /// The base also receives whether the library output allows its output type to be changed.
        /// </summary>
        public AnalogOutputViewModel(AnalogOutput output, PhysOutput original)
            : base(output, original, output.CommProtAnalogOutput.MayChangePhysOutputType)
        {
            _output = output;
            QuaviTra.CommProt.AnalogOutput ao = output.CommProtAnalogOutput;
            MvRangeMin = ao.MVRange.Min;
            MvRangeMax = ao.MVRange.Max;
            PhysRangeLow = ao.PhysRange.Min;
            PhysRangeHigh = ao.PhysRange.Max;
            IsConstantPhysOutputActive = ao.IsConstantPhysOutputActive;
            ConstantPhysOutputValue = ao.ConstantPhysOutputValue;
            IsConstantMeasValOutputActive = ao.IsConstantMeasValOutputActive;
            ConstantMeasValOutputValue = ao.ConstantMeasValOutputValue;
            ErrorIndicationOutputValue = ao.ErrorIndicationValue;

            QuaviTra.CommProt.AnalogOutput sub = ao.CombinedOutput;
            // Without a combined output the _Sub values keep their defaults (0 and false), and
            // save still passes these to Save.
            if (sub != null)
            {
                PhysRangeLow_Sub = sub.PhysRange.Min;
                PhysRangeHigh_Sub = sub.PhysRange.Max;
                IsConstantPhysOutputActive_Sub = sub.IsConstantPhysOutputActive;
                ConstantPhysOutputValue_Sub = sub.ConstantPhysOutputValue;
                ErrorIndicationOutputValue_Sub = sub.ErrorIndicationValue;
            }
        }

        public double MvRangeMin { get; set; }
        public double MvRangeMax { get; set; }
        public double PhysRangeLow { get; set; }
        public double PhysRangeHigh { get; set; }
        public bool IsConstantPhysOutputActive { get; set; }
        public double ConstantPhysOutputValue { get; set; }
        public bool IsConstantMeasValOutputActive { get; set; }
        public double ConstantMeasValOutputValue { get; set; }
        public double ErrorIndicationOutputValue { get; set; }
        public double PhysRangeLow_Sub { get; set; }
        public double PhysRangeHigh_Sub { get; set; }
        public bool IsConstantPhysOutputActive_Sub { get; set; }
        public double ConstantPhysOutputValue_Sub { get; set; }
        public double ErrorIndicationOutputValue_Sub { get; set; }

        public bool HasConstantPhysOutput
        {
            get { return _output.CommProtAnalogOutput.HasConstantPhysOutput; }
        }

        public bool HasConstantMeasValOutput
        {
            get { return _output.CommProtAnalogOutput.HasConstantMeasValOutput; }
        }

        public bool IsCombinedOutput
        {
            get { return _output.IsCombinedOutput; }
        }

        /// <summary>
        /// The error value is shown when the device reports an error indication mode.
        /// </summary>
        public bool HasErrorIndicationValue
        {
            // True only when the library output's mode equals ErrorIndicationMode.Value. Any other
            // mode hides the value, though save still sends ErrorIndicationOutputValue together
            // with the mode read from the device.
            get { return _output.CommProtAnalogOutput.ErrorIndicationMode == QuaviTra.CommProt.ErrorIndicationMode.Value; }
        }

        /// <summary>
        /// AnalogOutput.Save -> Port.SetPhysicalOutput -> ICommProtBase.SetPhysicalOutput.
        /// </summary>
        protected override void save()
        {
            QuaviTra.CommProt.AnalogOutput ao = _output.CommProtAnalogOutput;
            // Variant and the error indication mode come from the library output, not from this
            // row, so they cannot be changed here; every other argument is the value as edited.
            _output.Save(SourceProbeId, SelectedCode, ao.Variant, PhysRangeLow, PhysRangeHigh,
                         MvRangeMin, MvRangeMax,
                         IsConstantPhysOutputActive, ConstantPhysOutputValue,
                         IsConstantMeasValOutputActive, ConstantMeasValOutputValue,
                         PhysRangeLow_Sub, PhysRangeHigh_Sub, IsConstantPhysOutputActive_Sub,
                         ConstantPhysOutputValue_Sub,
                         ao.ErrorIndicationMode, ErrorIndicationOutputValue, ErrorIndicationOutputValue_Sub);
        }
    }
}
