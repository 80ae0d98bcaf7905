/*
 * Edits one relay output. The states and modes on offer are built once, in the constructor, from
 * the output's protocol capabilities plus its current values. The two may-change flags also come
 * from the capabilities. The current normal state, mode, measured value range, both switch points
 * and both hystereses are copied into settable properties. save() hands them to RelaisOutput.Save
 * along with the probe, code and type from the base class. Variant and error indication are passed
 * through unchanged.
 */
using System.Collections.ObjectModel;
using System.Linq;
using milador.evvodor.wrapper;
using RelaisOutput = milador.evvodor.connection.model.RelaisOutput;
using PhysOutput = milador.evvodor.connection.model.PhysOutput;
using RelaisMode = milador.evvodor.wrapper.RelaisMode;
using RelaisNormalState = milador.evvodor.wrapper.RelaisNormalState;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Row of a relay output (RelaisOutputControl): normal state, mode, measured value range and
    /// the two switch points with their hysteresis. The states and modes offered are those of the
    /// output's capabilities (SupportedRelaisNormalStates, SupportedRelaisModes).
    /// </summary>
    public class RelaisOutputViewModel : PhysOutputViewModel
    {
        private readonly RelaisOutput _output;
        private readonly ReadOnlyCollection<RelaisNormalState> _possibleNormalStates;
        private readonly ReadOnlyCollection<RelaisMode> _possibleModes;

        public RelaisOutputViewModel(RelaisOutput output)
            : this(output, null)
        {
        }

        public RelaisOutputViewModel(RelaisOutput output, PhysOutput original)
            : base(output, original, true)
        {
            _output = output;
            // The cast throws InvalidCastException if the output's capabilities are not relay
            // capabilities, so only relay outputs may be given here.
            var capabilities = (QuaviTra.CommProt.RelaisOutputCapabilities)output.CommProtOutput.Capabilities;
            // The union adds the current state to the list even when the capabilities do not
            // report it, so the selection always has a matching entry. Union keeps the first
            // occurrence and drops equal items. For example, capabilities A and B with current C
            // give A, B, C, while current A gives A, B.
            _possibleNormalStates = capabilities.NormalStates.Select(RelaisNormalState.FromCommProtState)
                .Union(new[] { output.RelaisNormalState }).ToList().AsReadOnly();
            _possibleModes = capabilities.Modes.Select(RelaisMode.FromCommProtRelaisMode)
                .Union(new[] { output.RelaisMode }).ToList().AsReadOnly();
            // These flags are set only here, from the capabilities. save() sends the selected
            // state and mode whatever the flags say.
            MayChangeNormalState = capabilities.MayChangeRelaisNormalState;
            MayChangeMode = capabilities.MayChangeRelaisMode;

            SelectedNormalState = output.RelaisNormalState;
            SelectedMode = output.RelaisMode;
            MvRangeMin = output.MVRange.Min;
            MvRangeMax = output.MVRange.Max;
            SwitchPoint1 = output.SwitchPoint1;
            Hysteresis1 = output.Hysteresis1;
            SwitchPoint2 = output.SwitchPoint2;
            Hysteresis2 = output.Hysteresis2;
        }

        public ReadOnlyCollection<RelaisNormalState> PossibleNormalStates
        {
            get { return _possibleNormalStates; }
        }

        public ReadOnlyCollection<RelaisMode> PossibleModes
        {
            get { return _possibleModes; }
        }

        public bool MayChangeNormalState { get; private set; }
        public bool MayChangeMode { get; private set; }
        public RelaisNormalState SelectedNormalState { get; set; }
        public RelaisMode SelectedMode { get; set; }
        public double MvRangeMin { get; set; }
        public double MvRangeMax { get; set; }
        public double SwitchPoint1 { get; set; }
        public double Hysteresis1 { get; set; }
        public double SwitchPoint2 { get; set; }
        public double Hysteresis2 { get; set; }

        /// <summary>
        /// RelaisOutput.Save -> Port.SetPhysicalOutput -> ICommProtBase.SetPhysicalOutput.
        /// </summary>
        protected override void save()
        {
            // As with pulse outputs, variant and error indication are copied from the protocol
            // output instead of being edited.
            QuaviTra.CommProt.PhysOutput cp = _output.CommProtOutput;
            _output.Save(SourceProbeId, SelectedCode, cp.Variant, Type, SelectedNormalState, SelectedMode,
                         MvRangeMin, MvRangeMax, SwitchPoint1, Hysteresis1, SwitchPoint2, Hysteresis2,
                         cp.ErrorIndicationMode, cp.ErrorIndicationValue);
        }
    }
}
