namespace JALVIVIK.SCEP.GUI
{
    using System.Windows.Forms;

    /// <summary>
    /// The user control for the error step, shown when the request failed.
    /// </summary>
    public partial class BlxScepErrorControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BlxScepErrorControl"/> class.
        /// </summary>
        public BlxScepErrorControl()
        {
            // Texts and layout come from the designer file and resources.
            this.InitializeComponent();
        }
    }
}
