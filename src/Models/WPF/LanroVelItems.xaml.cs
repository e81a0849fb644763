/*
 * Dialog that lists beer or marked order items, each with a coloured status ellipse and display
 * text, built into ItemToView rows by one of two constructors. Clicking a row's ellipse or name
 * writes that row's id into the static selection fields of UiMark and Ui and closes the window. A
 * caller that opened it with ShowDialog then reads the choice from those fields. Closing with the
 * button leaves the fields as they were.
 */
namespace Get.Front.SoldaFen.Models.WPF
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;

    using Get.Front.SoldaFen.Models.DTOs;
    using Get.Front.SoldaFen.Models.Helpers;
    using Get.Front.SoldaFen.Models.WPF.Bottle;

    using Resto.Front.Api.Data.Orders;

    /// <summary>
    /// Interaction logic for LanroVelItems.xaml
    /// </summary>
    public partial class LanroVelItems : Window
    {
        /// <summary>
        /// Builds beer rows in input order. A row is validated only when a tap is set, the volume
        /// is nonzero and Count equals the Amount of the order item with the same id, so a missing
        /// order item (a comparison with null) leaves it unvalidated.
        /// </summary>
        public LanroVelItems(List<KegExternalDataObject> beerItems, List<IOrderProductItem> orderProductItems)
        {
            this.InitializeComponent();
            var productItems = new List<ItemToView>();
            foreach (var item in beerItems)
            {
                ItemToView packageItem = new();
                packageItem.ItemId = item.OrderItemId;

                // получение статуса пивной позиции (выделен кран и указан объем или нет)
                packageItem.ItemStatus = item.Taps != null && item.Volume != 0 && item.Count.Equals(orderProductItems.FirstOrDefault(y => y.Id.Equals(item.OrderItemId))?.Amount) ? MarkStatus.validated : MarkStatus.unvalidated;

                // задание заголовка пивной позиции в окне
                packageItem.Name = item.Taps != null ? $@"{item.ProductName} | {item.Taps.Name} | {item.FirstVolume}*{item.Count} л." : $@"{item.ProductName} | {item.Count} шт.";
                productItems.Add(packageItem);
            }

            this.ProductItems.ItemsSource = productItems;
        }

        /// <summary>
        /// Builds marked rows: a row keeps its own MarkStatus only when Count matches the order
        /// item's Amount and a Cis code is present, otherwise it is unvalidated. The rows are then
        /// sorted by the status enum value.
        /// </summary>
        public LanroVelItems(List<MarkingProductExternalDataObject> itemsMarks, List<IOrderProductItem> orderProductItems)
        {
            this.InitializeComponent();
            var productItems = new List<ItemToView>();
            foreach (var item in itemsMarks)
            {
                ItemToView packageItem = new()
                {
                    ItemId = item.OrderItemId,
                    ItemStatus = item.Count.Equals(orderProductItems.FirstOrDefault(y => y.Id.Equals(item.OrderItemId))?.Amount) && !string.IsNullOrEmpty(item.Cis) ? item.MarkStatus : MarkStatus.unvalidated,
                    Name = $@"{item.ProductName} | {item.Count} шт.",
                };
                productItems.Add(packageItem);
            }

            this.ProductItems.ItemsSource = productItems.OrderBy(x => x.ItemStatus);
        }

        /// <summary>
        /// Colours the ellipse from the row status when it loads; a status outside the listed cases
        /// keeps whatever fill the markup sets.
        /// </summary>
        private void Ellipse_Loaded(object sender, RoutedEventArgs e)
        {
            var ellipse = sender as Ellipse;
            switch ((ellipse.DataContext as ItemToView).ItemStatus)
            {
                case MarkStatus.unvalidated:
                case MarkStatus.forbidden:
                    ellipse.Fill = Brushes.Red;
                    break;

                case MarkStatus.validated:
                    ellipse.Fill = Brushes.Green;
                    break;

                case MarkStatus.notAvailable:
                    ellipse.Fill = Brushes.Yellow;
                    break;
            }
        }

        private void ProductName_Loaded(object sender, RoutedEventArgs e)
        {
            var textBlock = sender as TextBlock;
            var item = textBlock.DataContext as ItemToView;
            textBlock.Text = $@"        Товар: {item.Name}";
        }

        /// <summary>
        /// Both mouse-down handlers store the row id in both selection fields before closing, which
        /// is what lets the code that opened the window tell a selection from a plain close.
        /// </summary>
        private void MarkEllipse_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as Ellipse).DataContext as ItemToView;
            UiMark.SelectedItemMarkId = item.ItemId;
            Ui.SelectedItemStampId = item.ItemId;

            this.Close();
        }

        private void ProductName_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as TextBlock).DataContext as ItemToView;
            UiMark.SelectedItemMarkId = item.ItemId;
            Ui.SelectedItemStampId = item.ItemId;

            this.Close();
        }

        private void ItemId_Loaded(object sender, RoutedEventArgs e)
        {
            var textBlock = sender as TextBlock;
            var item = textBlock.DataContext as ItemToView;
            textBlock.Text = item.ItemId.ToString();
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
