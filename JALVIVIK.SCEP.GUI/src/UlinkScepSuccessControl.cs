namespace JALVIVIK.SCEP.GUI
{
    /// <summary>
    /// The success step of the <see cref="UlinkScepWizard"/>: the page of <see cref="BlxScepSuccessControl"/>.
    /// </summary>
    public class UlinkScepSuccessControl : BlxScepSuccessControl
    {
    }
}
