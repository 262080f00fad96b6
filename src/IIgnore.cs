namespace DalbeMex.Cli
{
    /// <summary>
    /// Marker: a verb options type or handler type implementing it is left out of lookup and dispatch.
    /// </summary>
    internal interface IIgnore
    {
    }
}
