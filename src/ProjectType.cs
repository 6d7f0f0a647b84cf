namespace GalbeNor
{
    /// <summary>
    /// The kind of model a worksheet was exported from.
    /// </summary>
    public enum ProjectType
    {
        REVIT,
        IFC
    }
}
