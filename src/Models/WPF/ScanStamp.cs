/*
 * Dialog that collects a mark code typed one character at a time, validates it through the
 * plugin's API client and hands it back on confirmation. EnableScanning subscribes the text-input
 * handler, which appends characters until a carriage return. DisableScanning then validates the
 * code, shows the result and unsubscribes the handler. Repeat restarts this cycle, and Ok copies
 * the current code into Ui.ScannedStamp before closing.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Get.Front.SoldaFen.Models.DTOs;
using Resto.Front.Api;
using Visibility = System.Windows.Visibility;

namespace Get.Front.SoldaFen.Models.WPF
{
    /// <summary>
    /// Логика взаимодействия для ScanStamp.xaml
    /// </summary>
    public partial class ScanStamp
    {
        /// <summary>
        /// Holds the input received since EnableScanning; it is cleared when scanning starts and
        /// after a failed validation.
        /// </summary>
        private string _stamp;
        private ItemStampInfo _item;

        internal Button Button_Close;
        internal Button Button_Ok;
        internal Button Button_Repeat;
        internal Label ProductName;
        internal Label StampInfo;
        internal Label Stamp;
        internal Image StampImg;
        internal Label StampMessage;

        public void InitializeComponent()
        {
            Button_Close = new Button { Content = "ЗАКРЫТЬ", Margin = new System.Windows.Thickness(5) };
            Button_Close.Click += Button_Close_Click;

            Button_Ok = new Button { Content = "ОК", Margin = new System.Windows.Thickness(5) };
            Button_Ok.Click += Button_Ok_Click;

            Button_Repeat = new Button { Content = "ПОВТОРИТЬ", Margin = new System.Windows.Thickness(5) };
            Button_Repeat.Click += Button_Repeat_Click;

            ProductName = new Label { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            StampInfo = new Label { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            Stamp = new Label { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            StampImg = new Image { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            StampMessage = new Label { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            buttons.Children.Add(Button_Close);
            buttons.Children.Add(Button_Ok);
            buttons.Children.Add(Button_Repeat);

            var root = new StackPanel();
            root.Children.Add(ProductName);
            root.Children.Add(StampInfo);
            root.Children.Add(Stamp);
            root.Children.Add(StampImg);
            root.Children.Add(StampMessage);
            root.Children.Add(buttons);

            Content = root;
        }
        
        private void ScanStamp_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A carriage return ends the code: for example, input A, B, then \r leaves _stamp as
            // AB and triggers validation.
            if (e.Text != "\r")
            {
                _stamp += e.Text;
            }
            else
            {
                PluginContext.Log.Info($"Scanned for {_item.LanroVelItem.Dish.Name}({_item.IikoItemId}): {_stamp}");
                DisableScanning();
            }
        }

        private void Button_Close_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // After a failed validation _stamp was cleared, so this stores an empty string.
            Ui.ScannedStamp = _stamp;
            Close();
        }

        private void Button_Repeat_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            EnableScanning();
        }

        private void EnableScanning()
        {
            StampMessage.Content = "";
            StampInfo.Content = "ОТСКАНИРУЙТЕ АКЦИЗНУЮ МАРКУ ТОВАРА";
            Button_Ok.Visibility = Visibility.Hidden;
            Button_Repeat.Visibility = Visibility.Hidden;  
            _stamp = string.Empty;
            Stamp.Content = string.Empty;
            
            // Text input is handled only while this handler is subscribed; DisableScanning removes
            // it.
            PreviewTextInput += ScanStamp_PreviewTextInput;
        }

        private void DisableScanning()
        {
            // Only the dish id and code are sent along with the mark.
            ValidateItem itemToValidate = new ValidateItem
            {
                Dish = new DTOs.Dish
                {
                    Id = _item.LanroVelItem.Dish.Id,
                    Code = _item.LanroVelItem.Dish.Code
                },
                MarkInfo = _stamp
            };
            
            PluginContext.Log.Info("Try to validate mark");
            
            var (success, info) = SoldaFenPlugin.LanroVelApiClient.ValidateStamp(itemToValidate);
            if (!success)
            {
                // On failure, if the response text parses as ValidMark, it supplies a detailed
                // message; otherwise only the generic heading is shown.
                if (!string.IsNullOrEmpty(info) && LanroVelHelper.TryDeserializeJSON(info,out ValidMark valid))
                {
                    StampInfo.Content = "МАРКА НЕ ПРОШЛА ВАЛИДАЦИЮ";
                    StampMessage.Content = valid.Message;
                }else
                {
                    StampMessage.Content = "";
                    StampInfo.Content = "МАРКА НЕ ПРОШЛА ВАЛИДАЦИЮ";
                }

                _stamp = string.Empty;
            }
            else
            {
                StampMessage.Content = "";
                StampInfo.Content = "МАРКА УСПЕШНО ОТСКАНИРОВАНА";
            }
            
            Button_Ok.Visibility = Visibility.Visible;
            Button_Repeat.Visibility = Visibility.Visible;    
            Stamp.Content = _stamp;

            // Unsubscribing stops further keystrokes from changing the code until Repeat is
            // pressed.
            PreviewTextInput -= ScanStamp_PreviewTextInput;
        }
    }
}
