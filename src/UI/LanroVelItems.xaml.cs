/*
 * Dialog that lists order items needing keg or marking checks, with a coloured status dot for
 * each. Each constructor maps its source data to ItemToView rows, downgrading a row to Unvalidated
 * when the data is incomplete or its count disagrees with the order item's amount. Clicking a
 * row's dot or name stores that item's id in both UiMark.SelectedItemMarkId and
 * Ui.SelectedItemStampId and closes the window, so the caller reads the selection after the dialog
 * returns.
 */
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Get.Front.SoldaFen.UI.Bottle;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.UI
{
    public partial class LanroVelItems : Window
    {
        public LanroVelItems(List<KegExternalDataObject> beerItems, List<IOrderProductItem> orderProductItems)
        {
            InitializeComponent();
            // A row is Unvalidated when it has no tap, a zero volume, or a Count that differs from
            // the Amount of the order item with the same Id. For example, Count 2 against Amount 3
            // shows red whatever MarkStatus says. Tapped rows display volume per unit times count.
            List<ItemToView> itemsToView = beerItems.Select(x => new ItemToView { ItemId = x.OrderItemId, ItemStatus = (x.Taps == null || x.Volume == 0 || !x.Count.Equals(orderProductItems.FirstOrDefault(y=> y.Id.Equals(x.OrderItemId))?.Amount)) ? MarkStatus.Unvalidated : x.MarkStatus,
                Name = x.Taps == null ? $"{x.ProductName} | {x.Count} шт." : $"{x.ProductName} | {x.Taps.Name} | {x.FirstVolume}*{x.Count} л." }).ToList();
            ProductItems.ItemsSource = itemsToView;
        }

        public LanroVelItems(List<MarkingProductExternalDataObject> itemsMarks, List<IOrderProductItem> orderProductItems)
        {
            InitializeComponent();
            var itemsToView = itemsMarks
                .Select(x => new ItemToView
                {
                    ItemId = x.OrderItemId,
                    ItemStatus = !x.Count.Equals(orderProductItems.FirstOrDefault(y => y.Id.Equals(x.OrderItemId))?.Amount) || string.IsNullOrEmpty(x.Cis) ? MarkStatus.Unvalidated : x.MarkStatus,
                    Name = $"{x.ProductName} | {x.Count} шт."
                })
                .ToList();
            // Rows are sorted by the numeric order of the MarkStatus values.
            ProductItems.ItemsSource = itemsToView.OrderBy(x => x.ItemStatus);
        }


        /// <summary>
        /// Any status not listed keeps the ellipse's default fill.
        /// </summary>
        private void Ellipse_Loaded(object sender, RoutedEventArgs e)
        {
            var ellipse = sender as Ellipse;

            switch ((ellipse.DataContext as ItemToView).ItemStatus)
            {
                case MarkStatus.Unvalidated:
                case MarkStatus.Forbidden:
                    ellipse.Fill = Brushes.Red;
                    break;
                case MarkStatus.Validated:
                    ellipse.Fill = Brushes.Green;
                    break;
                case MarkStatus.NotAvailable:
                    ellipse.Fill = Brushes.Yellow;
                    break;
            }
        }
        private void ProductName_Loaded(object sender, RoutedEventArgs e)
        {
            var textBlock = sender as System.Windows.Controls.TextBlock;

            var item = textBlock.DataContext as ItemToView;

            textBlock.Text = "        Товар: " + item.Name.ToString();
        }

        private void MarkEllipse_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as Ellipse).DataContext as ItemToView;
            UiMark.SelectedItemMarkId = item.ItemId;
            Ui.SelectedItemStampId = item.ItemId;
            Close();
        }

        private void ProductName_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as System.Windows.Controls.TextBlock).DataContext as ItemToView;
            UiMark.SelectedItemMarkId = item.ItemId;
            Ui.SelectedItemStampId = item.ItemId;
            Close();
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    public class ItemToView
    {
        public Guid ItemId { get; set; }
        public string Name { get; set; }

        public MarkStatus ItemStatus { get; set; }
        
        /// <summary>
        /// Neither constructor sets Count.
        /// </summary>
        public int Count { get; set; }
    }
}
