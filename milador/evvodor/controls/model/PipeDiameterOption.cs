using System.Linq;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Contains settings that the user can select for the pipe diameter.
    /// 
    /// Has a friendly name and a numeric value in mm.
    /// 
    /// Choosing values from a list avoid blunders, are user friendly and are 
    /// a good way to control value inputs.
    /// </summary>
    public class PipeDiameterOption
    {
        /// <summary>
        /// Base constructor.
        /// </summary>
        public PipeDiameterOption()
        {
        }

        /// <summary>
        /// User friendly name, like "1/2 inch" as opposed to
        /// DN15.0 (DN = Durchmesser Nenn).
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// Value in mm.
        /// </summary>
        public double Value { get; set; }
    }
}
