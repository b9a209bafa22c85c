namespace JALVIVIK.SCEP.GUI
{
    using System.Windows.Forms;

    /// <summary>
    /// The user control for the welcome screen.
    /// </summary>
    public partial class BlxScepWelcomeControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BlxScepWelcomeControl"/> class.
        /// </summary>
        public BlxScepWelcomeControl()
        {
            // Texts, layout and the icon all come from the designer file and resources.
            this.InitializeComponent();
        }
    }
}
