/*
 * Runs a modal dialog that takes one marking code for an order item, checks it, and copies the
 * outcome back to the caller's item only when OK is pressed. The constructor clones the given item
 * into a working copy. While input handlers are attached, keystrokes build the copy's Cis until
 * Enter calls MarkValidation. MarkValidation first matches the code against the configured regex
 * rules, then calls CrptHelper.ValidateCis and records the status and request data on the copy.
 * EnableScanning and DisableScanning attach and detach the handlers, and Repeat clears the copy
 * and scans again. When autosave is on and the product has no GTIN yet, a background thread sends
 * the scanned code to the server.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Resto.Front.Api;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.UI.Bottle
{
    /// <inheritdoc cref="Window" />
    /// <summary>
    /// Логика взаимодействия для ScanMark.xaml
    /// </summary>
    public partial class ScanMark : Window
    {
        /// <summary>
        /// The caller's item, which UiMark reads after the dialog closes. Only Button_Ok_Click
        /// writes to it, so closing by any other way leaves it as it was.
        /// </summary>
        private readonly MarkingProductExternalDataObject _item;
        /// <summary>
        /// Working copy that every scan and validation result lands on first, so repeating or
        /// cancelling never touches _item until OK.
        /// </summary>
        private readonly MarkingProductExternalDataObject _localMarkingItem;
        private readonly IOrder _currentOrder;
        private readonly IOperationService _os;

        private const string ValidatedScanMarkMessage = "КОД МАРКИРОВКИ УСПЕШНО ОТСКАНИРОВАН";
        private const string NotAvailableScanMarkMessage = "ТОВАР БУДЕТ ПРОДАН С ПЕРЕДАЧЕЙ GTIN В ЧЕК";
        private const string ScanMarkMessage = "ОТСКАНИРУЙТЕ КОД МАРКИРОВКИ";

        public ScanMark(MarkingProductExternalDataObject itemMarkInfo, IOrder order, IOperationService operationService)
        {
            InitializeComponent();

            _currentOrder = order;
            _os = operationService;
            ProductName.Content = @"Товар: " + itemMarkInfo.ProductName;
            _item = itemMarkInfo;
            _localMarkingItem = (MarkingProductExternalDataObject) itemMarkInfo.Clone();

            if (itemMarkInfo.MarkStatus == MarkStatus.Unvalidated ||
                itemMarkInfo.MarkStatus == MarkStatus.Forbidden || string.IsNullOrEmpty(itemMarkInfo.Cis))
            {
                // The scan starts empty, as after "Повторить", not after the stored code.
                _localMarkingItem.Cis = string.Empty;
                EnableScanning();
            }
            else
            {
                // In this branch Cis is non-empty, so the stored code is shown and kept on the
                // copy, and input stays detached until Repeat.
                Mark.Content = _item.Cis ?? _item.Gtin;
                _localMarkingItem.Cis = itemMarkInfo.Cis;
                DisableScanning();
            }

            // Unvalidated and Forbidden fall to the default prompt in SetMarkInfoContent, so only
            // Validated or NotAvailable items show a result text here.
            if (!string.IsNullOrEmpty(_item.Cis))
            {
                SetMarkInfoContent(_item.MarkStatus);
            }
        }

        /// <summary>
        /// Validated and NotAvailable get their own messages. Every other status, including
        /// Forbidden, shows the scan prompt.
        /// </summary>
        private void SetMarkInfoContent(MarkStatus status)
        {
            switch (status)
            {
                case MarkStatus.Validated:
                    MarkInfo.Content = ValidatedScanMarkMessage;
                    break;
                case MarkStatus.NotAvailable:
                    MarkInfo.Content = NotAvailableScanMarkMessage;
                    break;
                default:
                    MarkInfo.Content = ScanMarkMessage;
                    break;
            }
        }

        /// <summary>
        /// Text is appended chunk by chunk, and a lone carriage return ends the scan. For example,
        /// "A", "B", "\r" validates the Cis "AB".
        /// </summary>
        private void ScanMark_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "\r")
                MarkValidation(SoldaFenPlugin.PluginConfigurations);
            else
                _localMarkingItem.Cis += e.Text;
        }
        /// <summary>
        /// Rules are tried in ascending Id order, and the first regex that matches decides. A
        /// matching IsMistakeCase rule rejects with its own message (or a default), and any other
        /// matching rule accepts. If no rule matches, the code is rejected, so an empty rule list
        /// rejects everything. Each rejection posts a 10-second error message.
        /// </summary>
        private static bool ValidateMarkingCodeByGroup(string code, PluginConfigurations config)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                PluginContext.Operations.AddErrorMessage("Неверный ввод: пустой код маркировки.", externalId: "PrivoRio", timeout: TimeSpan.FromSeconds(10));
                return false;
            }

            // The trim affects only this check. The untrimmed Cis is still what ValidateCis
            // receives and what gets stored.
            code = code.Trim();

            foreach (var rule in config.MarkingCodeVerificationRules.OrderBy(r => r.Id))
            {
                // IsMatch succeeds on a match anywhere in the code unless the rule's pattern is
                // anchored.
                bool matched = Regex.IsMatch(code, rule.Regex);

                if (matched)
                {
                    if (rule.IsMistakeCase)
                    {
                        var msg = string.IsNullOrWhiteSpace(rule.Message)
                            ? "Код маркировки не прошёл проверку."
                            : rule.Message;
                    
                        PluginContext.Operations.AddErrorMessage(msg, externalId: "PrivoRio", timeout: TimeSpan.FromSeconds(10));
                        return false;
                    }

                    return true;
                }
            }

            PluginContext.Operations.AddErrorMessage("Отсканированный код не является кодом маркировки товара.", externalId: "PrivoRio", timeout: TimeSpan.FromSeconds(10));
            return false;
        }
        /// <summary>
        /// Input handlers are removed before anything else so no keystroke alters the code during
        /// validation, whatever the result; only Repeat attaches them again. Regex rejection gives
        /// Unvalidated. A successful call with Validated fills the copy and offers OK. An
        /// unsuccessful call gives NotAvailable (OK, sale with GTIN) or Forbidden (red panel). Any
        /// other combination changes nothing on screen.
        /// </summary>
        private void MarkValidation(PluginConfigurations config)
        {
            PluginContext.Log.Info($"Отсканирован код маркировки {_localMarkingItem.ProductName}({_localMarkingItem.OrderItemId}): {_localMarkingItem.Cis}");
            PreviewTextInput -= ScanMark_PreviewTextInput;
            KeyDown -= OnKeyDown;

            // If no legal person has the item's token, null is passed and permissive mode counts
            // as off.
            var legalPerson =
                LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken.Equals(_item.Token));
            if (ValidateMarkingCodeByGroup(_localMarkingItem.Cis, config))
            {
                (bool success, ValidateResponse response) = CrptHelper.ValidateCis(legalPerson, _localMarkingItem.Cis,
                    legalPerson?.IsPermissiveModeActive ?? false, _currentOrder, _localMarkingItem.OrderItemId, _os);
                if (success)
                {
                    if (response.MarkStatus == MarkStatus.Validated)
                    {
                        DisplayMarkingData(true, ValidatedScanMarkMessage);
                        _localMarkingItem.MarkStatus = response.MarkStatus;
                        _localMarkingItem.ReqId = response.ReqId;
                        // TS_PIOT replies carry instance, version and an offline flag, which
                        // Button_Ok_Click later copies to the item. Other replies supply only the
                        // timestamp.
                        if (response.ResponseType == PermissiveModeType.TS_PIOT)
                        {
                            var tsValResponse = response.GetResponse<ApiClients.TsPiotApiClient.Models.TsPiotValidateResponse>();
                            _localMarkingItem.ReqTimeStamp = tsValResponse.ReqTimestamp;
                            _localMarkingItem.Inst = tsValResponse.Inst;
                            _localMarkingItem.Version = tsValResponse.Version;
                            // IsCheckedOffline is true only for the OfflineMarkOk status.
                            _localMarkingItem.IsCheckedOffline = tsValResponse.Status == ApiClients.TsPiotApiClient.Models.Enums.ValidateStatus.OfflineMarkOk;
                        }
                        else
                        {
                            var verResponse = response.GetResponse<VerifiedMark>();
                            _localMarkingItem.ReqTimeStamp = verResponse.ReqTimestamp;
                        }
                        
                        DisableScanning();
                        
                        // A GTIN save is attempted only after a Validated or NotAvailable outcome,
                        // never after a rejected code.
                        if (IsAvailableToSaveGtinToServer())
                            SaveGtinToServer();
                    }
                }
                else
                {
                    // This path leaves input detached without calling DisableScanning. The OK
                    // button from DisplayMarkingData leads to Button_Ok_Click, which fills in the
                    // GTIN.
                    if (response.MarkStatus == MarkStatus.NotAvailable)
                    {
                        _localMarkingItem.MarkStatus = MarkStatus.NotAvailable;
                        DisplayMarkingData(true, NotAvailableScanMarkMessage);
                        
                        if (IsAvailableToSaveGtinToServer())
                            SaveGtinToServer();
                    }
                    else if (response.MarkStatus == MarkStatus.Forbidden)
                    {
                        _localMarkingItem.MarkStatus = response.MarkStatus;
                        // DisplayMarkingData must run after DisableScanning so that its hiding of
                        // OK wins. In the reverse order, OK would stay visible for a forbidden
                        // code.
                        DisableScanning();
                        DisplayMarkingData(false, response.Message);
                    }
                }
            }
            else
            {
                // A code rejected by the rules is marked Unvalidated. If OK is pressed anyway, the
                // item's code is cleared.
                _localMarkingItem.MarkStatus = MarkStatus.Unvalidated;
                DisableScanning();
                DisplayMarkingData(false, "ОТСКАНИРОВАН НЕКОРРЕКТНЫЙ КОД МАРКИРОВКИ");
            }
        }

        /// <summary>
        /// All four checks must pass: autosave is enabled, the product is in the marking product
        /// list, it has no GTIN, and it is not yet flagged as saved. A missing product or an
        /// existing GTIN is logged as a warning.
        /// </summary>
        private bool IsAvailableToSaveGtinToServer()
        {
            if (!SoldaFenPlugin.AutosaveGtinEnabled)
                return false;

            var productId = _localMarkingItem.ProductId;
            
            var product = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(p => p.Id == productId);
            if (product == null)
            {
                PluginContext.Log.Warn($"Продукт {productId} не найден в списке MarkingProducts. Сохранение GTIN на сервер не будет выполнено.");
                return false;
            }

            if (!string.IsNullOrWhiteSpace(product.Gtin))
            {
                PluginContext.Log.Warn($"Продукт {productId} уже имеет GTIN {product.Gtin}. Сохранение GTIN на сервер не будет выполнено.");
                return false;
            }
            
            return !product.IsGtinSavedToServer;
        }
        
        /// <summary>
        /// The id, code and product are captured before the thread starts, so the send uses this
        /// scan's values even if Repeat later clears the copy. The dialog does not wait for the
        /// thread. Success sets IsGtinSavedToServer, which makes IsAvailableToSaveGtinToServer
        /// refuse later saves for that product.
        /// </summary>
        private void SaveGtinToServer()
        {
            var productId = _localMarkingItem.ProductId;
            var cis = _localMarkingItem.Cis;
            
            var existProduct = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(p => p.Id == productId);
            
            var thread = new Thread(() =>
            {
                PluginContext.Log.Info($"Попытка сохранения GTIN продукта {productId} сервер. Отправляемый КИЗ: {cis}");
                try
                {
                    var gtinInfo = new LanroVelGtinInfo
                    {
                        Cis = cis,
                        NomenclatureId = productId,
                    };
                    var (success, cacheResponseString) = 
                        SoldaFenPlugin.LanroVelApiClientInstance.SaveGtinToServer(gtinInfo);
                    
                    if (success)
                    {
                        PluginContext.Log.Info($"GTIN продукта {productId} сохранен на сервер. Отправленный КИЗ: {cis}");
                        if (existProduct != null)
                            existProduct.IsGtinSavedToServer = true;
                        return;
                    }

                    // On failure the second value is read as a JSON CacheResponse to get the
                    // reason. If reading it fails, the catch posts the same warning.
                    var cacheResult = JsonConvert.DeserializeObject<CacheResponse>(cacheResponseString);
                    
                    PluginContext.Log.Warn($"Не удалось сохранить GTIN продукта {productId} сервер. Отправленный КИЗ: {cis}. Причина: {cacheResult.Message}");
                    PluginContext.Operations.AddWarningMessage("Не удалось сохранить GTIN продукта на сервер",
                        externalId: "LanroVel", timeout: TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Не удалось сохранить GTIN продукта {productId} сервер. Отправленный КИЗ: {cis}. Причина: {ex.Message}\n{ex}");
                    PluginContext.Operations.AddWarningMessage("Не удалось сохранить GTIN продукта на сервер",
                        externalId: "LanroVel", timeout: TimeSpan.FromSeconds(10));
                }
            });
            
            thread.Start();
        }
        
        /// <summary>
        /// The true case shows white status text, a gold code and OK. The false case puts the
        /// message in ErrorText, shows a fixed sale-forbidden text, turns both labels red and shows
        /// Close. OK and Close are hidden first so only one of them ends up visible, and Repeat is
        /// shown in both cases.
        /// </summary>
        private void DisplayMarkingData(bool validate, string message)
        {
            MarkMessage.Visibility = Visibility.Visible;
            Button_Ok.Visibility = Visibility.Hidden;
            Button_Close.Visibility = Visibility.Hidden;
            if (validate)
            {
                MarkInfo.Content = $"{message}";
                ErrorText.Text = string.Empty;
                Mark.Content = _localMarkingItem.Cis;
                MarkInfo.Foreground = new SolidColorBrush
                {
                    Color = Colors.White
                };
                Mark.Foreground = new SolidColorBrush
                {
                    Color = Colors.Gold
                };
                Button_Ok.Visibility = Visibility.Visible;
            }
            else
            {
                ErrorText.Text = message;
                MarkInfo.Content = new TextBlock
                {
                    Text = "Продажа запрещена.\nОтсканируйте код маркировки другого товара.",
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                };
                Mark.Content = _localMarkingItem.Cis;
                MarkInfo.Foreground = new SolidColorBrush
                {
                    Color = Colors.Red
                };
                Mark.Foreground = new SolidColorBrush
                {
                    Color = Colors.Red
                };
                Button_Close.Visibility = Visibility.Visible;
            }
            Button_Repeat.Visibility = Visibility.Visible;
            PluginContext.Log.Info(message);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F8)
            {
                // Appends the ASCII group separator 0x1D. Button_Ok_Click strips it again before
                // cutting a GTIN from the code.
                _localMarkingItem.Cis += "\x1d";
            }
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            switch (_localMarkingItem.MarkStatus)
            {
                case MarkStatus.Validated:
                    _item.Cis = _localMarkingItem.Cis;
                    _item.MarkStatus = _localMarkingItem.MarkStatus;
                    _item.ReqId = _localMarkingItem.ReqId;
                    _item.ReqTimeStamp = _localMarkingItem.ReqTimeStamp;
                    _item.Inst = _localMarkingItem.Inst;
                    _item.Version = _localMarkingItem.Version;
                    _item.IsCheckedOffline = _localMarkingItem.IsCheckedOffline;
                    break;
                case MarkStatus.NotAvailable:
                {
                    // The GTIN comes from the marking product list when it has one. Otherwise it
                    // is cut from the code with separators removed: characters 3 to 16, so the
                    // code needs at least 16 characters. For example, "AB12345678901234XYZ" gives
                    // "12345678901234".
                    if (!string.IsNullOrEmpty(
                        LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(s => s.Id == _item.ProductId)?.Gtin))
                        _item.Gtin = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(s => s.Id == _item.ProductId)
                            ?.Gtin;
                    else _item.Gtin = _localMarkingItem.Cis.Replace("\x1d", "").Substring(2, 14);
                    _item.Cis = _localMarkingItem.Cis;
                    _item.MarkStatus = _localMarkingItem.MarkStatus;
                    break;
                }
                case MarkStatus.Unvalidated:
                case MarkStatus.Forbidden:
                    // An empty Cis makes ShowScanningUi treat the dialog as closed, so the mark is
                    // not written to the order.
                    _localMarkingItem.Cis = string.Empty;
                    _item.Gtin = string.Empty;
                    _item.Cis = string.Empty;
                    _item.MarkStatus = _localMarkingItem.MarkStatus;
                    break;
            }
            Close();
        }

        /// <summary>
        /// Only the code is reset. The copy keeps the last status until the next Enter.
        /// </summary>
        private void Button_Repeat_Click(object sender, RoutedEventArgs e)
        {
            _localMarkingItem.Cis = string.Empty;
            EnableScanning();
        }

        /// <summary>
        /// Each call adds one subscription per handler, so it must follow a detach. Repeat is made
        /// visible only after MarkValidation or DisableScanning has removed them.
        /// </summary>
        private void EnableScanning()
        {
            IikoService.ChangeKeyboardLayout("00000409");
            MarkInfo.Foreground = new SolidColorBrush
            {
                Color = Colors.White
            };
            MarkInfo.Content = ScanMarkMessage;
            MarkMessage.Visibility = Visibility.Hidden;
            Button_Ok.Visibility = Visibility.Hidden;
            Button_Repeat.Visibility = Visibility.Hidden;
            Mark.Content = string.Empty;
            PreviewTextInput += ScanMark_PreviewTextInput;
            KeyDown += OnKeyDown;
        }
        /// <summary>
        /// Also shows OK and Repeat. Error paths call DisplayMarkingData afterwards to hide OK
        /// again.
        /// </summary>
        private void DisableScanning()
        {
            Button_Ok.Visibility = Visibility.Visible;
            Button_Repeat.Visibility = Visibility.Visible;
            PreviewTextInput -= ScanMark_PreviewTextInput;
            KeyDown -= OnKeyDown;
        }
    }
}
