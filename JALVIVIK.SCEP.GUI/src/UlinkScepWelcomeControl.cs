namespace JALVIVIK.SCEP.GUI
{
    /// <summary>
    /// The welcome step of the <see cref="UlinkScepWizard"/>: the page of <see cref="BlxScepWelcomeControl"/>.
    /// </summary>
    public class UlinkScepWelcomeControl : BlxScepWelcomeControl
    {
    }
}
