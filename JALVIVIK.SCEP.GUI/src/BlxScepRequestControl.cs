namespace JALVIVIK.SCEP.GUI
{
    using System.Windows.Forms;

    /// <summary>
    /// The user control for the request step, shown while the certificate is requested.
    /// </summary>
    public partial class BlxScepRequestControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BlxScepRequestControl"/> class.
        /// </summary>
        public BlxScepRequestControl()
        {
            // Texts and layout come from the designer file and resources.
            this.InitializeComponent();
        }
    }
}
