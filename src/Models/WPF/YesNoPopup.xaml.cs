namespace Get.Front.SoldaFen.Models.WPF
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for YesNoPopup.xaml
    /// </summary>
    public partial class YesNoPopup
    {
        #region Static Fields

        /// <summary>
        /// The flag.
        /// </summary>
        public static bool flag;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="YesNoPopup"/> class.
        /// </summary>
        /// <param name="mainText">
        /// The main text.
        /// </param>
        /// <param name="subText">
        /// The sub text.
        /// </param>
        public YesNoPopup(string mainText, string subText)
        {
            // The result is kept in the static flag, which is shared by every popup instance.
            this.InitializeComponent();
            this.MainText.Content = mainText;
            this.SubText.Content = subText;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The show yes no popup.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool ShowYesNoPopup()
        {
            // ShowDialog blocks until a button closes the window. Closing it any other way returns
            // false, because the flag is cleared before the window opens.
            flag = false;
            this.ShowDialog();

            return flag;
        }

        /// <summary>
        /// The yes button_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            flag = true;
            this.Close();
        }

        /// <summary>
        /// The no button_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            flag = false;
            this.Close();
        }

        #endregion
    }
}
