namespace DuctSectionConverter.Models
{
    /// <summary>
    /// One standard size in the result list, in mm. The list binds Width and Height, and Apply
    /// passes them to ApplySizeHandler.
    /// </summary>
    public class ConversionResult
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
