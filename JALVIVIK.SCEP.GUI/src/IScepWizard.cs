namespace JALVIVIK.SCEP.GUI
{
    /// <summary>
    /// The wizard as its step controls see it: a step control switches the wizard's navigation buttons.
    /// </summary>
    public interface IScepWizard
    {
        /// <summary>
        /// Enables or disables the Next button.
        /// </summary>
        void EnableNextBtn(bool status);

        /// <summary>
        /// Enables or disables the Back button.
        /// </summary>
        void EnableBackBtn(bool status);
    }
}
