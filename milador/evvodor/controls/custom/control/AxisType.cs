namespace milador.evvodor.controls.custom.control
{
    /// <summary>
    /// Type of the axis
    /// </summary>
    public enum AxisType
    {
        /// <summary>
        /// First member, so default(AxisType) and any unset field are Auto.
        /// </summary>
        Auto,
        /// <summary>
        /// Force it to this type
        /// </summary>
        Samples,
        /// <summary>
        /// Force it to this type
        /// </summary>
        Duration
    }
}
