/*
 * Edits one pulse output. The constructor copies the output's normal state, measured value range,
 * pulse width and pulse weight into settable properties. Changes stay in this view model until
 * save() runs. save() then passes them to PulseOutput.Save, together with the source probe, code
 * and type held by the base class. The normal states on offer are the full static
 * RelaisNormalState.PossibleStates list, not a list read from the output.
 */
using System.Collections.ObjectModel;
using PulseOutput = milador.evvodor.connection.model.PulseOutput;
using PhysOutput = milador.evvodor.connection.model.PhysOutput;
using RelaisNormalState = milador.evvodor.wrapper.RelaisNormalState;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Row of a pulse output (PulseOutputControl): normal state, measured value range, pulse width
    /// and pulse weight.
    /// </summary>
    public class PulseOutputViewModel : PhysOutputViewModel
    {
        private readonly PulseOutput _output;

        /// <summary>
        /// Used when there is no original output; it passes null as the original to the other
        /// constructor.
        /// </summary>
        public PulseOutputViewModel(PulseOutput output)
            : this(output, null)
        {
        }

        public PulseOutputViewModel(PulseOutput output, PhysOutput original)
            : base(output, original, true)
        {
            // The output is kept so that save() can write back to the same object and read its
            // protocol-level fields.
            _output = output;
            SelectedNormalState = output.RelaisNormalState;
            MvRangeMin = output.MVRange.Min;
            MvRangeMax = output.MVRange.Max;
            PulseWidth = output.PulseWidth;
            PulseWeight = output.PulseWeight;
        }

        /// <summary>
        /// Every row shares this one list, whatever the device reports for this output.
        /// </summary>
        public ReadOnlyCollection<RelaisNormalState> PossibleNormalStates
        {
            get { return RelaisNormalState.PossibleStates; }
        }

        public RelaisNormalState SelectedNormalState { get; set; }
        public double MvRangeMin { get; set; }
        public double MvRangeMax { get; set; }
        public double PulseWidth { get; set; }
        public double PulseWeight { get; set; }

        /// <summary>
        /// PulseOutput.Save -> Port.SetPhysicalOutput -> ICommProtBase.SetPhysicalOutput.
        /// </summary>
        protected override void save()
        {
            // Variant and error indication cannot be edited in this row. They are read from the
            // protocol output and passed to Save as they are, so they are written back unchanged.
            QuaviTra.CommProt.PhysOutput cp = _output.CommProtOutput;
            _output.Save(SourceProbeId, SelectedCode, cp.Variant, Type, SelectedNormalState,
                         MvRangeMin, MvRangeMax, PulseWidth, PulseWeight,
                         cp.ErrorIndicationMode, cp.ErrorIndicationValue);
        }
    }
}
