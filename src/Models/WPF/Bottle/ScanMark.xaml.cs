/*
 * Lets the user enter a product marking code for one order item in a modal WPF window, checks it
 * and reports the result back. Typed characters are appended to a cloned item, and F8 inserts the
 * group separator. Enter runs a regex format check and then CrptHelper.TryValidateMarkInCrpt, and
 * the window shows the result. Only the OK button copies code and status onto the item that was
 * passed in, so closing the window any other way leaves that item as it was. Repeat clears the
 * code and attaches the input handlers again.
 */
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Helpers;
using Resto.Front.Api;
using System;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Get.Front.SoldaFen.Models.WPF.Bottle {
    public partial class ScanMark : Window
    {
        /// <summary>
        /// The caller's item. Only Button_Ok_Click writes to it.
        /// </summary>
        private MarkingProductExternalDataObject _item;
        /// <summary>
        /// Working clone that collects the typed characters and the check result, so an abandoned
        /// scan leaves _item unchanged.
        /// </summary>
        private MarkingProductExternalDataObject _localMarkingItem;

        /// <summary>
        /// Group separator that F8 appends and that is stripped again when a GTIN is cut from the
        /// code.
        /// </summary>
        private const string Fnc1 = "\x1D";

        // Паттерны кода маркировки
        private static readonly (string Description, string Pattern)[] Patterns = {
            ("Без группы", @"^(?=.{21,})(?=^01).*?\x1D"),
            ("Не содержит GS", @"^(?=.{21,})(?=01)[^\x1D]*$")
        };

        public ScanMark(MarkingProductExternalDataObject itemMarkInfo)
        {
            InitializeComponent();
            ProductName.Content = $"Товар: {itemMarkInfo.ProductName}";
            _item = itemMarkInfo;
            _localMarkingItem = (MarkingProductExternalDataObject)itemMarkInfo.Clone();

            // Scanning is offered when there is no usable code yet: status none, status forbidden,
            // or an empty Cis. Otherwise the stored code is shown and only OK and Repeat are
            // offered.
            if (itemMarkInfo.MarkStatus == MarkStatus.none ||
                itemMarkInfo.MarkStatus == MarkStatus.forbidden ||
                string.IsNullOrEmpty(itemMarkInfo.Cis))
            {
                EnableScanning();
            }
            else
            {
                Mark.Content = _item.Cis ?? _item.Gtin;
                _localMarkingItem.Cis = itemMarkInfo.Cis;
                DisableScanning();
            }
        }

        private void ScanMark_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // An Enter character ends the code and starts validation. Every other text input is
            // appended, so the code is built one input event at a time.
            if (e.Text == "\r")
            {
                MarkValidation();
            }
            else
            {
                _localMarkingItem.Cis += e.Text;
            }
        }

        /// <summary>
        /// Returns true only when the trimmed code is at least 21 characters long, starts with "01"
        /// and contains a group separator somewhere after that. Each false result also shows an
        /// error message for 10 seconds.
        /// </summary>
        private static bool ValidateMarkingCodeByGroup(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                PluginContext.Operations.AddErrorMessage("Неверный ввод: пустой код маркировки.", "DocsInBox", TimeSpan.FromSeconds(10));
                return false;
            }

            // Trimming applies only to the checks here. The stored Cis keeps its original
            // characters.
            code = code.Trim();

            // Есть хотя бы один корректный вариант → ок
            if (Regex.IsMatch(code, Patterns[0].Pattern)) return true; // без группы
            // Same length and "01" prefix but no separator anywhere. The separator was lost on
            // input, so the user gets a specific message instead of the generic one.
            if (Regex.IsMatch(code, Patterns[1].Pattern))
            {
                PluginContext.Operations.AddErrorMessage(
                    "В отсканированном коде маркировки не распознан GS символ.",
                    "DocsInBox",
                    TimeSpan.FromSeconds(10));
                return false;
            }
            PluginContext.Operations.AddErrorMessage(
                "Отсканированный код не является кодом маркировки товара.",
                "DocsInBox",
                TimeSpan.FromSeconds(10));
            return false;
        }

        private void MarkValidation()
        {
            PluginContext.Log.Info($"Отсканирован код маркировки {_localMarkingItem.ProductName}({_localMarkingItem.OrderItemId}): {_localMarkingItem.Cis}");
            // Input handlers are detached before the checks, so characters that arrive during the
            // online request are not appended to the code being checked.
            PreviewTextInput -= ScanMark_PreviewTextInput;
            KeyDown -= OnKeyDown;

            // company is null when no legal person has a matching token, and it is passed on as it
            // is.
            var company = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken.Equals(_item.Token));

            string markCode = _localMarkingItem.Cis;

            if (ValidateMarkingCodeByGroup(markCode))
            {
                // The returned flag and status together choose the branch below: true with
                // validated, false with notAvailable, or false with forbidden.
                var needValidateOnline = CrptHelper.TryValidateMarkInCrpt(company, _localMarkingItem, out var markStatus, out var message, out var verifiedMark);

                if (needValidateOnline && markStatus == MarkStatus.validated)
                {
                    DisplayMarkingData(true, "КОД МАРКИРОВКИ УСПЕШНО ОТСКАНИРОВАН");
                    _localMarkingItem.MarkStatus = markStatus;

                    // Request id and timestamp are kept on the clone so that OK can copy them to
                    // the item.
                    _localMarkingItem.ReqId = verifiedMark.ReqId;
                    _localMarkingItem.ReqTimeStamp = verifiedMark.ReqTimestamp;

                    DisableScanning();
                }
                else if (!needValidateOnline && markStatus == MarkStatus.notAvailable)
                {
                    // The input handlers were already detached at the start of this method, so
                    // this branch still takes no further input.
                    _localMarkingItem.MarkStatus = MarkStatus.notAvailable;
                    DisplayMarkingData(true, "ТОВАР БУДЕТ ПРОДАН С ПЕРЕДАЧЕЙ GTIN В ЧЕК");
                }
                else if (!needValidateOnline && markStatus == MarkStatus.forbidden)
                {
                    _localMarkingItem.MarkStatus = markStatus;
                    DisableScanning();
                    DisplayMarkingData(false, message);
                }
            }
            else
            {
                // A format failure sets status unvalidated, so OK will clear the code and GTIN on
                // the item.
                _localMarkingItem.MarkStatus = MarkStatus.unvalidated;
                DisableScanning();
                DisplayMarkingData(false, "ОТСКАНИРОВАН НЕКОРРЕКТНЫЙ КОД МАРКИРОВКИ");
            }
        }

        /// <summary>
        /// When validate is true, the message becomes the white headline and the code is shown in
        /// gold. When false, the message goes to the secondary label, a fixed sale-forbidden text
        /// is shown, and both labels turn red. Either way OK and Repeat are revealed and the
        /// message is logged.
        /// </summary>
        private void DisplayMarkingData(bool validate, string message)
        {
            MarkMessage.Visibility = Visibility.Visible;

            if (validate)
            {
                MarkInfo.Content = $"{message}";
                MarkMessage.Content = string.Empty;
                Mark.Content = _localMarkingItem.Cis;
                MarkInfo.Foreground = new SolidColorBrush(Colors.White);
                Mark.Foreground = new SolidColorBrush(Colors.Gold);
            }
            else
            {
                MarkMessage.Content = $"{message}";
                // A TextBlock is used so that the two-line text can be centred and wrapped.
                MarkInfo.Content = new System.Windows.Controls.TextBlock
                {
                    Text = "Продажа запрещена.\nОтсканируйте код маркировки другого товара.",
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                Mark.Content = _localMarkingItem.Cis;
                MarkInfo.Foreground = new SolidColorBrush(Colors.Red);
                Mark.Foreground = new SolidColorBrush(Colors.Red);
            }

            Button_Ok.Visibility = Visibility.Visible;
            Button_Repeat.Visibility = Visibility.Visible;

            PluginContext.Log.Info($"{message}");
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // F8 lets the user insert the group separator by hand.
            if (e.Key == Key.F8)
            {
                _localMarkingItem.Cis += Fnc1;
            }
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            // A validated or notAvailable result is copied onto the item. Unvalidated and
            // forbidden wipe the item's code and GTIN. Any other status leaves the item as it was
            // before the window opened.
            switch (_localMarkingItem.MarkStatus)
            {
                case MarkStatus.validated:
                    _item.Cis = _localMarkingItem.Cis;
                    _item.MarkStatus = _localMarkingItem.MarkStatus;
                    _item.ReqId = _localMarkingItem.ReqId;
                    _item.ReqTimeStamp = _localMarkingItem.ReqTimeStamp;
                    break;
                case MarkStatus.notAvailable:
                    // The GTIN from the catalogue entry with the same product id is preferred.
                    if (!string.IsNullOrEmpty(LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(s => s.Id == _item.ProductId)?.Gtin))
                    {
                        _item.Gtin = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(s => s.Id == _item.ProductId)?.Gtin;
                    }
                    else
                    {
                        // Fallback: strip separators and take the 14 characters after the leading
                        // "01". For example, "0104600000000001215..." gives "04600000000001". The
                        // regex check already required the "01" prefix and at least 21 characters.
                        _item.Gtin = _localMarkingItem.Cis.Replace(Fnc1, "").Substring(2, 14);
                    }
                    _item.Cis = _localMarkingItem.Cis;
                    _item.MarkStatus = _localMarkingItem.MarkStatus;
                    break;
                case MarkStatus.unvalidated:
                case MarkStatus.forbidden:
                    // An empty Cis on the item makes UiMark.ShowScanningUi treat the scan as
                    // abandoned.
                    _localMarkingItem.Cis = string.Empty;
                    _item.Gtin = string.Empty;
                    _item.Cis = string.Empty;
                    _item.MarkStatus = _localMarkingItem.MarkStatus;
                    break;
            }

            Close();
        }

        private void Button_Repeat_Click(object sender, RoutedEventArgs e)
        {
            // Clearing first matters because input is appended to Cis. Without it, a new scan
            // would be joined to the old code.
            _localMarkingItem.Cis = string.Empty;
            EnableScanning();
        }

        private void EnableScanning()
        {
            // The layout is set before the handlers are attached, so the first characters already
            // arrive under it.
            LanroVelHelper.ChangeKeyboardLayout("00000409");
            MarkInfo.Foreground = new SolidColorBrush(Colors.White);
            MarkInfo.Content = "ОТСКАНИРУЙТЕ КОД МАРКИРОВКИ";
            MarkMessage.Visibility = Visibility.Hidden;
            Button_Ok.Visibility = Visibility.Hidden;
            Button_Repeat.Visibility = Visibility.Hidden;
            Mark.Content = string.Empty;
            // EnableScanning and DisableScanning must alternate, because attaching a handler twice
            // would append each character twice.
            PreviewTextInput += ScanMark_PreviewTextInput;
            KeyDown += OnKeyDown;
        }

        private void DisableScanning()
        {
            // Leaves the labels as they are: it only shows OK and Repeat and detaches input.
            Button_Ok.Visibility = Visibility.Visible;
            Button_Repeat.Visibility = Visibility.Visible;
            PreviewTextInput -= ScanMark_PreviewTextInput;
            KeyDown -= OnKeyDown;
        }
    }
}
