namespace JALVIVIK.SCEP.GUI
{
    /// <summary>
    /// The setup step of the <see cref="UlinkScepWizard"/>: the page of <see cref="BlxScepSetupControl"/>.
    /// </summary>
    public class UlinkScepSetupControl : BlxScepSetupControl
    {
    }
}
