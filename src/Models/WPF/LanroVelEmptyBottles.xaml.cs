/*
 * Window that lists the empty bottles counted for the current shift and records new ones by their
 * scanned mark. When it opens, it builds the terminal and shift data, loads the list through the
 * LanroVel API client and starts collecting keyboard text input. A carriage return ends a mark,
 * and the mark is sent. Depending on the reply, the list is refreshed, deletion of an already
 * counted bottle is offered, or an error is shown. Listening is then re-armed with an empty stamp
 * for the next scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Get.Front.SoldaFen.Models.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.UI;


namespace Get.Front.SoldaFen.Models.WPF
{
    /// <summary>
    /// Логика взаимодействия для LanroVelEmptyBottles.xaml
    /// </summary>
    public partial class LanroVelEmptyBottles : Window
    {
        /// <summary>
        /// Static, so the last loaded list is shared by every instance of the window.
        /// </summary>
        private static List<EmptyBottleItem> _emptyBottles = new List<EmptyBottleItem>();

        /// <summary>
        /// Holds the characters of the mark being scanned, added one text input event at a time.
        /// </summary>
        private string _stamp = string.Empty;

        /// <summary>
        /// Public and static, and each new window overwrites it with the shift of the current
        /// terminal.
        /// </summary>
        public static TerminalData _terminalData;

        private IViewManager _viewManager;
        public LanroVelEmptyBottles(IViewManager viewManager)
        {


            InitializeComponent();


            // A main cash desk reports under the main-desk session number and open date, while
            // other terminals use their own session.
            if (SoldaFenPlugin.isMainCashDesk)
            {
                _terminalData = new TerminalData
                {
                    TerminalId = PluginContext.Operations.GetHostTerminal().Id,
                    ShiftNumber = SoldaFenPlugin.CurrentCafeSessionMainDeskNumber,
                    ShiftOpenDate = SoldaFenPlugin.CurrentCafeSessionMainDeskOpenDate
                };
            }
            else
            {
                _terminalData = new TerminalData
                {
                    TerminalId = PluginContext.Operations.GetHostTerminal().Id,
                    ShiftNumber = SoldaFenPlugin.CurrentCafeSessionNumber,
                    ShiftOpenDate = SoldaFenPlugin.CurrentCafeSessionOpenDate
                };
            }

            _viewManager = viewManager;

            // Converting UtcNow to local time gives the same moment as the local time now, and
            // ToString formats it with the current culture.
            CurrentDate.Content = DateTime.UtcNow.ToLocalTime().ToString();

            try
            {
                var emptyBottles = SoldaFenPlugin.LanroVelApiClient.GetEmptyBottles(_terminalData);

                if (emptyBottles.Items != null)
                {
                    _emptyBottles = emptyBottles.Items;

                    // Select is lazy, so the view items are created when the list enumerates its
                    // source.
                    ProductItems.ItemsSource = emptyBottles.Items.Select(x => new ItemToView
                    {
                        Name = x.Name,
                        Count = x.Count
                    });
                }

                // _stamp starts empty, so listening for scanner input begins as soon as the window
                // is built.
                if (string.IsNullOrEmpty(_stamp))
                {
                    ScanStamp();
                }

            }
            catch (Exception e)
            {
                // Load or subscription failures are only logged, and construction still completes.
                PluginContext.Log.Error($"{e}");
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Fills each row's text block from its ItemToView, so Name "Lager" with Count 3 shows as
        /// "Lager x 3".
        /// </summary>
        private void ProductName_Loaded(object sender, RoutedEventArgs e)
        {
            var textBlock = sender as System.Windows.Controls.TextBlock;

            var ctx = textBlock.DataContext as ItemToView;

            textBlock.Text = $"{ctx.Name} x {ctx.Count}";

        }

        /// <summary>
        /// PreviewTextInput is raised on the window before child controls handle the text, so
        /// scanner input is caught whichever control has focus.
        /// </summary>
        private void ScanStamp()
        {
            PreviewTextInput += this.LanroVelEmptyBottles_PreviewTextInput;
        }

        private void LanroVelEmptyBottles_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "\r") // после считывания всей маркок прекращаем слушать клавиатуру
            {
                PluginContext.Log.Info("[LanroVelEmptyBottles]: Scanned: " + _stamp);
                DisableScanning();
            }
            else
            {
                // Every other input is appended, so a mark arrives as a run of events that ends in
                // a carriage return.
                _stamp += e.Text;
            }
        }

        private void DisableScanning()
        {
            try
            {
                // Unsubscribing first keeps input typed during the requests below out of the
                // current stamp.
                PreviewTextInput -= this.LanroVelEmptyBottles_PreviewTextInput;

                // An empty stamp, such as a lone carriage return, sends nothing and only re-arms
                // listening.
                if (!string.IsNullOrEmpty(_stamp))
                {
                    // The request keeps its own reference to the mark string, so clearing _stamp
                    // in finally does not change what the later delete sends.
                    var shift = new ShiftRequest
                    {
                        MarkInfo = _stamp,
                        Shift = _terminalData
                    };

                    var resp = SoldaFenPlugin.LanroVelApiClient.SendEmptyBottle(shift);

                    // The reply is compared as a plain string. SUCCESS reloads the list and shows
                    // a notice, ALREADY_EXIST offers deletion, and any other reply is shown as an
                    // error with the reply text.
                    if (resp == "SUCCESS")
                    {
                        var emptyBottles = SoldaFenPlugin.LanroVelApiClient.GetEmptyBottles(_terminalData);

                        ProductItems.ItemsSource = emptyBottles.Items.Select(x => new ItemToView
                        {
                            Name = x.Name,
                            Count = x.Count
                        });

                        PluginContext.Operations.AddNotificationMessage("Просканирована бутылка", "LanroVelPlugin", TimeSpan.FromSeconds(10));
                    }
                    else if (resp == "ALREADY_EXIST")
                    {
                        // The popup is shown through UiDispatcher, and the delegate captures
                        // shift, so a Yes answer deletes the same mark that was scanned.
                        UiDispatcher.DispatcherCallback(delegate
                        {

                            var popUpWindow = new YesNoPopup("Данная бутылка уже просканирована", "Удалить?")
                            {
                                Topmost = true,
                                AllowsTransparency = true,
                                WindowStyle = System.Windows.WindowStyle.None,
                                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                                Owner = null
                            };

                            var answer = popUpWindow.ShowYesNoPopup();

                            if (answer)
                            {

                                var deleteResp = SoldaFenPlugin.LanroVelApiClient.DeleteEmptyBottle(shift);

                                // Only a true result from the delete call reloads the list and
                                // logs the removal.
                                if (deleteResp)
                                {
                                    var emptyBottles = SoldaFenPlugin.LanroVelApiClient.GetEmptyBottles(_terminalData);

                                    ProductItems.ItemsSource = emptyBottles.Items.Select(x => new ItemToView
                                    {
                                        Name = x.Name,
                                        Count = x.Count
                                    });

                                    PluginContext.Log.Info("[LanroVelEmptyBottles] Delete an empty bottle");
                                }

                            }
                        });
                    }
                    else
                    {
                        PluginContext.Operations.AddErrorMessage("Ошибка при сканировании марки " + resp, "SoldaFenPlugin", TimeSpan.FromSeconds(15));
                    }
                }

            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"[LanroVelEmptyBottles] Error: {e}");
            }
            finally
            {
                // Runs after every outcome, an exception included, so the next scan starts
                // from an empty stamp.
                _stamp = string.Empty;

                // Resubscribing here re-arms scanning after a success, a rejected mark or an
                // exception alike.
                PreviewTextInput += this.LanroVelEmptyBottles_PreviewTextInput;
            }
        }
    }

}
