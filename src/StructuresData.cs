namespace CEPlugin
{
    /// <summary>
    /// The data class that the host fills from the component's attributes. The plug-in takes all
    /// it builds from the companion application, so it reads no attributes and holds no fields.
    /// </summary>
    public class StructuresData
    {
    }
}
