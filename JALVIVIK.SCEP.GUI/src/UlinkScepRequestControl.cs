namespace JALVIVIK.SCEP.GUI
{
    /// <summary>
    /// The request step of the <see cref="UlinkScepWizard"/>: the page of <see cref="BlxScepRequestControl"/>.
    /// </summary>
    public class UlinkScepRequestControl : BlxScepRequestControl
    {
    }
}
