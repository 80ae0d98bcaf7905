/*
 * Carries serial port settings plus, for baud rate, data bits, parity and stop bits, a flag saying
 * whether the user may change it and a list of allowed values, and a flag marking a CANopen
 * connection.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace milador.evvodor.controls.model
{
    public class ComPortSettingsWithValidItems : QuaviTra.CommProt.ComPortSettings 
    {
        public bool MayChangeBaudrate { get; set; }
        public bool MayChangeDatabits { get; set; }
        public bool MayChangeParity { get; set; }
        public bool MayChangeStopbits { get; set; }
        public IList<int> ValidBaudrates { get; set; }
        public IList<int> ValidDatabits { get; set; }
        public IList<System.IO.Ports.Parity> ValidParity { get; set; }
        public IList<System.IO.Ports.StopBits> ValidStopbits { get; set; }
        public bool IsCANopen { get; set; }
        public ComPortSettingsWithValidItems ()
            : base ()
        {
            // A new instance allows no changes, and until set each list is null rather than empty.
            MayChangeBaudrate = false;
            MayChangeDatabits = false;
            MayChangeParity = false;
            MayChangeStopbits = false;
            ValidBaudrates = null;
            ValidDatabits = null;
            ValidParity = null;
            ValidStopbits = null;
        }
    }
}
