/*
 * WPF window code-behind holding a stamp string and an item, with its layout built from XAML on
 * construction.
 */
using System.Windows;
using System.Windows.Controls;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Service.Cis;
using Get.Front.SoldaFen.Models.Service;
using Get.Front.SoldaFen.Models.Enums;

namespace Get.Front.SoldaFen.Models.WPF {
    /// <summary>
    /// Логика взаимодействия для ScanStamp.xaml
    /// </summary>
    public partial class ScanStamp : Window {

        private string _stamp;
        private ItemStampInfo _item;

        public ScanStamp() {
            // Must run before any named control is used, because it creates those controls from
            // the XAML markup.
            InitializeComponent();
        }
    }
}
