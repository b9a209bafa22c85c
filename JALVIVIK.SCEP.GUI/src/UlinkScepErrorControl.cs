namespace JALVIVIK.SCEP.GUI
{
    /// <summary>
    /// The error step of the <see cref="UlinkScepWizard"/>: the page of <see cref="BlxScepErrorControl"/>.
    /// </summary>
    public class UlinkScepErrorControl : BlxScepErrorControl
    {
    }
}
