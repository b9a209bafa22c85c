namespace JALVIVIK.SCEP.GUI
{
    using System.Windows.Forms;

    /// <summary>
    /// The user control for the success step, shown when the certificate is installed.
    /// </summary>
    public partial class BlxScepSuccessControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BlxScepSuccessControl"/> class.
        /// </summary>
        public BlxScepSuccessControl()
        {
            // Texts and layout come from the designer file and resources.
            this.InitializeComponent();
        }
    }
}
