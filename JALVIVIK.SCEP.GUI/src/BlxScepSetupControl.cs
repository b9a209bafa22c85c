namespace JALVIVIK.SCEP.GUI
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// The user control for the setup step: takes the activation code, the common name of the
    /// certificate to request.
    /// </summary>
    public partial class BlxScepSetupControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BlxScepSetupControl"/> class.
        /// </summary>
        public BlxScepSetupControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The wizard whose Next button this control enables.
        /// </summary>
        public IScepWizard ScepWizard { get; set; }

        /// <summary>
        /// The common name as entered.
        /// </summary>
        public string CommonName
        {
            get { return this.tbCommonName.Text; }
        }

        /// <summary>
        /// Enables Next as soon as a name is entered; the wizard checks its length on Next.
        /// </summary>
        public void UpdateNextButton()
        {
            this.ScepWizard.EnableNextBtn(this.tbCommonName.Text.Length > 0);
        }

        /// <summary>
        /// Shows why the name was refused; it is hidden again as soon as the name is changed.
        /// </summary>
        public void ShowError()
        {
            this.lblError.Visible = true;
        }

        private void tbCommonName_TextChanged(object sender, EventArgs e)
        {
            this.lblError.Visible = false;
            this.UpdateNextButton();
        }
    }
}
