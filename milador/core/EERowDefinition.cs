namespace milador.core
{
    /// <summary>
    /// Row of a CustomGrid. Height is "Auto" (or empty), "*", or whole pixels such as "40"; null
    /// keeps the default row height.
    /// </summary>
    public class EERowDefinition
    {
        public string Height { get; set; }
    }

    /// <summary>
    /// Column of a CustomGrid. Width takes the same values as EERowDefinition.Height.
    /// </summary>
    public class EEColumnDefinition
    {
        public string Width { get; set; }
    }
}
