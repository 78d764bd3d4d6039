namespace csNetDownloadTrial.Units
{
    /// <summary>The unit's own class, which the Delphi for .NET compiler emits beside the unit's types.</summary>
    public class csNetDownloadTrial
    {
    }
}
