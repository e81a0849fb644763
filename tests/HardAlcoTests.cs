/*
 * Drives the example host with command scripts through HostRun and checks each EGAIS outcome
 * twice: once in the host's printed output, and once in the server state read from GET
 * admin/state. ServerOrder links the host's order #N to the server's order through the id the host
 * prints for it. Tests that inject faults or switch unblocking mode through admin calls undo them
 * in a finally block. The servers come from the collection fixture, and xUnit runs the tests of
 * one collection one at a time, so every later test depends on that reset.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Get.Front.SoldaFen.Tests
{
    /// <summary>
    /// Hard alcohol (EGAIS): the plug-in as the example host drives it, checked on the stand-in EGAIS server
    /// (GET /admin/state) and in the host's output.
    /// </summary>
    [Collection("stand-in")]
    public class HardAlcoTests
    {
        /// <summary>
        /// Product names must match the host's catalogue exactly, because the scripts add products
        /// by name.
        /// </summary>
        private const string Vodka = "Водка Столичная 0,5";
        private const string Cognac = "Коньяк Старый 0,5";
        /// <summary>
        /// Prefix the host prints when ChequeTaskProcessorEgais cancels a cheque; tests either wait
        /// for it alone or append the server's reason text to it.
        /// </summary>
        private const string Stopped = "[host] cheque cancelled by ChequeTaskProcessorEgais: Предфискализация крепкого алкоголя завершилась ошибкой: ";
        private readonly StandInServers _servers;

        public HardAlcoTests(StandInServers servers)
        {
            _servers = servers;
        }

        [Fact]
        public void EditedLinesReachTheServer()
        {
            var output = HostRun.Run(_servers, $@"
                order
                add {Vodka} 2
                add Картофель фри
                amount 1 3
                add {Vodka}
                delete 3");

            var order = ServerOrder(output, 1);
            var line = (JObject)order["items"].Single();
            Assert.Equal(3m, (decimal)line["quantity"]);
            Assert.Equal(2400m, (decimal)line["price"]);
            // Only the verb before the first space of each history entry is compared; entry 1 is
            // the PUT sent by the amount change.
            Assert.Equal(new[] { "PUT", "PUT", "PUT", "DELETE" }, order["history"].Select(x => ((string)x).Split(' ')[0]));
            Assert.Contains("x3 (2400) receiptCount=0", (string)order["history"][1]);
            // The host keeps the server order id and each line's identity in the order's external
            // data LanroVel_HardAlco, so the printed JSON must name the same identity the server
            // holds.
            Assert.Contains($"external data LanroVel_HardAlco = {{\"{order["id"]}\":[{{\"identity\":\"{line["identity"]}\"", output);
        }

        [Fact]
        public void LineNotSentForAServerFaultIsSentWithTheNextChange()
        {
            // The next call to /items/ fails once with 503, so the vodka PUT is lost; adding the
            // cognac must send it again, leaving two items on the server.
            _servers.Admin("admin/egais/fault?call=/items/&status=503&count=1");
            try
            {
                var output = HostRun.Run(_servers, $@"
                    order
                    add {Vodka}
                    add {Cognac}");

                Assert.Equal(2, ServerOrder(output, 1)["items"].Count());
            }
            finally
            {
                // Clearing call, status and count switches fault injection off for the tests that
                // follow.
                _servers.Admin("admin/egais/fault?call=&status=0&count=0");
            }
        }

        [Fact]
        public void SaleIsFinalizedBeforeTheChequeFiscalizedWithTheQrAfterItAndClosed()
        {
            var output = HostRun.Run(_servers, $@"
                order
                add {Vodka}
                cheque
                close");

            // Expected history: PUT for the line, FINALIZE before the cheque, FISCALIZATION with
            // the receipt, CLOSE on close.
            var order = ServerOrder(output, 1);
            Assert.Equal("closed", (string)order["state"]);
            Assert.Equal(new[] { "PUT", "FINALIZE", "FISCALIZATION", "CLOSE" }, order["history"].Select(x => ((string)x).Split(' ')[0]));
            Assert.Contains("FINALIZE receiptCount=0 force=False", (string)order["history"][1]);
            var receipt = order["receipts"].Single();
            Assert.Equal("1", (string)receipt["receipt"]["number"]);
            Assert.Equal("SALE", (string)receipt["receipt"]["type"]);
            // Output positions prove the order of events: the finalize log comes first, then the
            // printed cheque, then the QR code with the receipt URL. The finalize > 0 test also
            // fails when the text is missing.
            var finalize = output.IndexOf("/finalize?receiptCount=0&force=false) - OK", StringComparison.Ordinal);
            var cheque = output.IndexOf("[cheque sale #1] order #1", StringComparison.Ordinal);
            var qr = output.IndexOf($"<qrcode size=\"medium\" correction=\"medium\">{receipt["url"]}</qrcode>", StringComparison.Ordinal);
            Assert.True(finalize > 0 && cheque > finalize && qr > cheque, output);
            // The receipt sign is upper-cased and split into two-character groups joined by
            // spaces, as printed under the URL; for example "ab12cd" becomes "AB 12 CD".
            var sign = string.Join(" ", Regex.Matches(((string)receipt["sign"]).ToUpper(), "..").Cast<Match>().Select(x => x.Value));
            Assert.Contains($"<center>{receipt["url"]}</center>{Environment.NewLine}  <center>{sign}</center>", output);
        }

        [Fact]
        public void CloseFiscalizesFirstWhereTheChequeWasNotFiscalized()
        {
            // Fiscalization fails once, so the cheque prints without a QR code. Close must then
            // send FISCALIZATION before CLOSE, printing the QR after the close command's echo,
            // with no "was not sent" notice.
            _servers.Admin("admin/egais/fault?call=/fiscalization&status=503&count=1");
            try
            {
                var output = HostRun.Run(_servers, $@"
                    order
                    add {Vodka}
                    cheque
                    close");

                var order = ServerOrder(output, 1);
                Assert.Equal("closed", (string)order["state"]);
                Assert.Equal(new[] { "PUT", "FINALIZE", "FISCALIZATION", "CLOSE" }, order["history"].Select(x => ((string)x).Split(' ')[0]));
                Assert.True(output.IndexOf("<qrcode", StringComparison.Ordinal) > output.IndexOf("> close", StringComparison.Ordinal), output);
                Assert.DoesNotContain("не была отправлена", output);
            }
            finally
            {
                _servers.Admin("admin/egais/fault?call=&status=0&count=0");
            }
        }

        [Fact]
        public void RefundSendsReturnAndTheClosedRefundCancel()
        {
            // Trace: order 1 is sold, closed and refunded; order 2 is sold and closed; open 2 and
            // storno create order 3; order 4 holds only fries and is refunded.
            var output = HostRun.Run(_servers, $@"
                order
                add {Vodka}
                cheque
                close
                refund 1
                order
                add {Vodka}
                cheque
                close
                open 2
                storno
                order
                add Картофель фри
                cheque
                close
                refund 4");

            // A refund of a closed order sends RETURN followed by CANCEL.
            Assert.Equal(new[] { "PUT", "FINALIZE", "FISCALIZATION", "CLOSE", "RETURN", "CANCEL" },
                ServerOrder(output, 1)["history"].Select(x => ((string)x).Split(' ')[0]));
            Assert.Contains("[notification LanroVel] Возврат по заказу #1 был успешно отправлен", output);
            // The storno order (#3) of order #2 is edited through its original's closed order screen.
            Assert.Equal(new[] { "PUT", "RETURN", "CANCEL" }, ServerOrder(output, 3)["history"].Select(x => ((string)x).Split(' ')[0]));
            // The storno goes to order 3 on the server, and order 2 itself stays closed.
            Assert.Equal("closed", (string)ServerOrder(output, 2)["state"]);
            // An order without hard alcohol is no EGAIS order.
            Assert.Null(ServerOrder(output, 4, false));
        }

        [Fact]
        public void RefundCancelThatFailedIsSentWithTheNextRefund()
        {
            // Status 0, as in the finalize test below, means the CANCEL gets no answer. The second
            // refund 1 must resend it, so CANCEL is the last history entry and the success notice
            // is still printed.
            _servers.Admin("admin/egais/fault?call=/cancel&status=0&count=1");
            try
            {
                var output = HostRun.Run(_servers, $@"
                    order
                    add {Vodka}
                    cheque
                    close
                    refund 1
                    refund 1");

                Assert.Equal("CANCEL", ((string)ServerOrder(output, 1)["history"].Last()).Split(' ')[0]);
                Assert.Contains("[notification LanroVel] Возврат по заказу #1 был успешно отправлен", output);
            }
            finally
            {
                _servers.Admin("admin/egais/fault?call=&status=0&count=0");
            }
        }

        [Fact]
        public void CorrectionChequeIsFiscalizedAndARefundChequeCorrectionReturned()
        {
            // After the sale, the expected history holds FINALIZE and FISCALIZATION for the
            // correction cheque and RETURN for the refund-cheque correction; the plain correction
            // refund adds no entry. The correction cheque's receipt is number 2, after the sale's
            // number 1.
            var output = HostRun.Run(_servers, $@"
                order
                add {Vodka}
                cheque
                close
                correction cheque 1
                correction refund 1
                correction refundcheque 1");

            var order = ServerOrder(output, 1);
            Assert.Equal(new[] { "PUT", "FINALIZE", "FISCALIZATION", "CLOSE", "FINALIZE", "FISCALIZATION", "RETURN" },
                order["history"].Select(x => ((string)x).Split(' ')[0]));
            Assert.Equal("2", (string)order["receipts"].Last()["receipt"]["number"]);
            Assert.Contains($"<qrcode size=\"medium\" correction=\"medium\">{order["receipts"].Last()["url"]}</qrcode>", output);
        }

        [Fact]
        public void DeletedOrderWithdrawsItsLines()
        {
            // Deleting the order sends DELETE for its line, empties the server's items, and prints
            // the notice that names the deletion as the reason.
            var output = HostRun.Run(_servers, $@"
                order
                add {Vodka} 2
                delete-order");

            var order = ServerOrder(output, 1);
            Assert.Empty(order["items"]);
            Assert.Equal(new[] { "PUT", "DELETE" }, order["history"].Select(x => ((string)x).Split(' ')[0]));
            Assert.Contains("в связи с его удалением.", output);
        }

        [Fact]
        public void SplitOrderWithdrawsTheOriginalLines()
        {
            // Splitting by fiscal registers withdraws the vodka line from the original order.
            var output = HostRun.Run(_servers, $@"
                order
                add {Vodka}
                add Картофель фри
                split");

            var order = ServerOrder(output, 1);
            Assert.Empty(order["items"]);
            var split = output.IndexOf("в связи с его разделением по фискальным регистраторам.", StringComparison.Ordinal);
            Assert.True(split > 0, output);
            // The first request-result log after the split notice must be a successful DELETE of
            // this order's item with receiptCount=0.
            Assert.Matches($@"^\[log INFO\] LanroVelApiClient \| Результат выполнения запроса DELETE \(orders/{order["id"]}/items/[-0-9a-f]+\?receiptCount=0\) - OK",
                output.Substring(split).Split('\n').First(x => x.Contains("Результат выполнения запроса")));
        }

        [Fact]
        public void LineRejectedByTheServerIsRetriedIgnoredOrRolledBack()
        {
            // The cognac stock is 3: four bottles get 406; unblocking mode (on) offers retry, ignore or delete.
            using var run = new HostRun(_servers);
            // The answers are given before the popups, in the order the popups are expected to
            // ask. Adding 4 against a stock of 3 is rejected, retried, rejected again and
            // cancelled: the line is deleted on the server and set back to 3 on the host. Amount 5
            // is rejected too and answered with ignore, so the host keeps 5.
            try
            {
                run.Send($@"
                    order
                    answer retry
                    answer cancel
                    add {Cognac} 4
                    answer ignore
                    amount 1 5");
                // Waits until the ignored amount 5 shows before switching unblocking off, so that
                // only amount 6 runs without unblocking.
                Assert.True(run.WaitFor($"1. {Cognac}: 5 x 1500", TimeSpan.FromSeconds(120)), run.Output);
                _servers.Admin($"admin/egais/{StandInServers.EgaisToken}/unblocking?on=false");
                var output = run.Finish("amount 1 6\nshow");

                // Exactly two popups ask about 4 bottles: the first try and the retry.
                Assert.Equal(2, Regex.Matches(output, Regex.Escape("[popup retry/ignore/cancel] Ошибка при обработке позиции крепкого алкоголя: Недостаточно остатков «Коньяк Старый 0,5»: доступно 3, запрошено 4")).Count);
                Assert.Contains("    -> Удалить / позицию", output);
                Assert.Contains($"1. {Cognac}: 3 x 1500", output);
                Assert.Contains("    -> Игнорировать", output);
                // Without unblocking, amount 6 gets a plain error popup and no choice, and the
                // host line stays at 5, as the last show prints.
                Assert.Contains("[popup error] Недостаточно остатков «Коньяк Старый 0,5»: доступно 3, запрошено 6", output);
                Assert.Contains($"1. {Cognac}: 5 x 1500", output.Substring(output.LastIndexOf("> show", StringComparison.Ordinal)));
                Assert.Empty(ServerOrder(output, 1)["items"]);
            }
            finally
            {
                // Unblocking is switched back on, which is the mode the other tests expect.
                _servers.Admin($"admin/egais/{StandInServers.EgaisToken}/unblocking?on=true");
            }
        }

        [Fact]
        public void FinalizeRejectionStopsTheChequeOrIsForcedInUnblockingMode()
        {
            // The line's PUT gets no answer, so the server does not know it when the cheque is finalized.
            _servers.Admin("admin/egais/fault?call=/items/&status=0&count=1");
            _servers.Admin($"admin/egais/{StandInServers.EgaisToken}/unblocking?on=false");
            using var run = new HostRun(_servers);
            try
            {
                run.Send($@"
                    order
                    add {Vodka}
                    cheque");
                // The first cheque must be stopped before unblocking is switched on and the cheque
                // is tried again.
                Assert.True(run.WaitFor(Stopped, TimeSpan.FromSeconds(120)), run.Output);
                _servers.Admin($"admin/egais/{StandInServers.EgaisToken}/unblocking?on=true");
                // In unblocking mode the popup is answered with retry and then cancel. The
                // expected result is a printed cheque, a first history entry that is a FINALIZE
                // with force=True accepting the cheque's items, and a fiscalized order.
                var output = run.Finish(@"
                    answer retry
                    answer cancel
                    cheque");

                Assert.Contains(Stopped + "Состав заказа не совпадает с переданным ранее: не передана ранее позиция «Водка Столичная 0,5» x1", output);
                Assert.Equal(2, Regex.Matches(output, Regex.Escape("[popup retry/cancel] Ошибка при обработке позиции крепкого алкоголя: Состав заказа не совпадает")).Count);
                Assert.Contains("[cheque sale #1] order #1", output);
                var order = ServerOrder(output, 1);
                Assert.Equal("FINALIZE receiptCount=0 force=True (принят состав из чека: не передана ранее позиция «Водка Столичная 0,5» x1)", (string)order["history"][0]);
                Assert.Equal("fiscalized", (string)order["state"]);
            }
            finally
            {
                _servers.Admin("admin/egais/fault?call=&status=0&count=0");
                _servers.Admin($"admin/egais/{StandInServers.EgaisToken}/unblocking?on=true");
            }
        }

        [Fact]
        public void ServerNotAnsweringLetsTheChequeThrough()
        {
            // Every call to /orders/ in this run gets no answer. The cheque must still print and
            // the order close on the host, with no popup, no QR code, and no order on the server.
            _servers.Admin("admin/egais/fault?call=/orders/&status=0&count=1000");
            try
            {
                var output = HostRun.Run(_servers, $@"
                    order
                    add {Vodka}
                    cheque
                    close");

                Assert.Contains("/finalize?receiptCount=0&force=false)", output);
                Assert.Contains("[cheque sale #1] order #1", output);
                Assert.DoesNotContain("[popup", output);
                Assert.DoesNotContain("<qrcode", output);
                Assert.Contains("[order #1 Closed]", output);
                Assert.Null(ServerOrder(output, 1, false));
            }
            finally
            {
                _servers.Admin("admin/egais/fault?call=&status=0&count=0");
            }
        }

        /// <summary>The stand-in EGAIS server's order for the host's order #N of this run (null when it has none).</summary>
        private JToken ServerOrder(string output, int number, bool required = true)
        {
            // Takes the first "[order #N State] id guid" line of the output. The doubled braces
            // give {36} in the pattern, the length of a hyphenated Guid.
            var id = Regex.Match(output, $@"\[order #{number} \w+\] id ([-0-9a-f]{{36}})").Groups[1].Value;
            Assert.True(id.Length > 0, output);
            // Reads the whole server state and picks the order by id. FirstOrDefault yields null
            // when there is none, and only required=false lets that null through.
            var order = JObject.Parse(_servers.Admin("admin/state", HttpMethod.Get))["orders"].FirstOrDefault(x => (string)x["id"] == id);
            if (required)
                Assert.True(order != null, $"no EGAIS order {id}\n{output}");
            return order;
        }
    }
}
