/*
 * Adapts a QuaviTra.CommProt analog output to the PhysOutput model. The current commprot output is
 * treated as read-only. Save builds a new commprot output from that output's type and port and
 * from the passed settings. If a combined sub output exists, Save builds a matching sub output
 * too. It then hands the result to ApplyChanges. ToString and the default format read the current
 * output and its device.
 */
using System.Collections.ObjectModel;
using milador.evvodor.wrapper;
using milador.evvodor.connection.model;
using QuaviTra.CommProt;
using PhysOutputType = milador.evvodor.wrapper.PhysOutputType;

namespace milador.evvodor.connection.model
{
    public class AnalogOutput : PhysOutput
    {
        /// <summary>
        /// Uses "as", so this is null whenever the base's CommProtOutput is not a
        /// QuaviTra.CommProt.AnalogOutput.
        /// </summary>
        public QuaviTra.CommProt.AnalogOutput CommProtAnalogOutput
        {
            get { return CommProtOutput as QuaviTra.CommProt.AnalogOutput; }
        }

        public AnalogOutput(Device source, QuaviTra.CommProt.AnalogOutput output,
                            ReadOnlyCollection<PhysOutputType> possibleTypes = null)
            : base(source, output, possibleTypes)
        {
        }

        public void Save(int probeId, MVCode code, MVVariant mvVariant, double physRangeMin, double physRangeMax,
                         double mvRangeMin, double mvRangeMax,
                         bool isConstantPhysOutputActive, double constantPhysOutputValue,
                         bool isConstantMeasValOutputActive, double constantMeasValOutputValue,
                         double physRangeMin_Sub, double physRangeMax_Sub, bool isConstantPhysOutputActive_Sub,
                         double constantPhysOutputValue_Sub,
                         ErrorIndicationMode errorIndicationMode, double errorIndicationValue,
                         double errorIndicationValue_Sub)
        {
            // The new output keeps the current output's type and port id. Code, variant, probe,
            // both ranges and the error indication come from the arguments.
            var newOutput = new QuaviTra.CommProt.AnalogOutput(Device.CommProtDevice, CommProtOutput.Type,
                                                             CommProtOutput.PortId, code.CommProtMvCode, mvVariant, probeId,
                                                             new MinMax<double>(physRangeMin, physRangeMax),
                                                             new MinMax<double>(mvRangeMin, mvRangeMax),
                                                             errorIndicationMode, errorIndicationValue
                );
            // The Has flags are copied from the current output, so Save changes only whether the
            // constant outputs are active and what values they hold, not whether they exist.
            newOutput.SetConstantOutputProperties(CommProtAnalogOutput.HasConstantPhysOutput, isConstantPhysOutputActive, constantPhysOutputValue,
              CommProtAnalogOutput.HasConstantMeasValOutput, isConstantMeasValOutputActive, constantMeasValOutputValue);
            // A sub output is built only if the current output already has a combined output;
            // otherwise all _Sub arguments are ignored.
            if (IsCombinedOutput)
            {
                QuaviTra.CommProt.AnalogOutput oldSubOutput = CommProtAnalogOutput.CombinedOutput;
                // The sub output shares code, variant, probe, measured value range and error
                // indication mode with the main output; only its physical range and error value
                // come from the _Sub arguments.
                var newCombinedOutput = new QuaviTra.CommProt.AnalogOutput(Device.CommProtDevice, oldSubOutput.Type,
                                                                     oldSubOutput.PortId, code.CommProtMvCode, mvVariant, probeId,
                                                                     new MinMax<double>(physRangeMin_Sub, physRangeMax_Sub),
                                                                     new MinMax<double>(mvRangeMin, mvRangeMax),
                                                                     errorIndicationMode, errorIndicationValue_Sub
                    );
                // The constant physical output Has flag here is the old sub output's, while the
                // constant measured value settings are the main output's.
                newCombinedOutput.SetConstantOutputProperties(oldSubOutput.HasConstantPhysOutput, isConstantPhysOutputActive_Sub, constantPhysOutputValue_Sub,
             CommProtAnalogOutput.HasConstantMeasValOutput, isConstantMeasValOutputActive, constantMeasValOutputValue);
                newOutput.CombinedOutput = newCombinedOutput;
            }
            // The new output, with its sub output attached, goes to ApplyChanges, which the base
            // class handles.
            ApplyChanges(newOutput);
        }

        public bool IsCombinedOutput
        {
            // The null check on CommProtAnalogOutput makes this false, rather than throwing, when
            // the output is not analog.
            get { return this.CommProtAnalogOutput != null && this.CommProtAnalogOutput.CombinedOutput != null; }
        }

        public override string ToString()
        {
            // The text ends with the measured value range; for example, Min 0 and Max 100 give
            // "..., 0..100".
            return string.Format("AnalogOutput {0}: {1}: {2}..{3}", IdForDisplay, Code,
                                 CommProtAnalogOutput.MVRange.Min, CommProtAnalogOutput.MVRange.Max);
        }

        public string GetDefaultStringFormatForMVCode()
        {
            return this.Device.CommProtDevice.GetDefaultStringFormatNoFixedDecimals(Code.CommProtMvCode, 0);
        }
    }
}
