// Stand-in for the host SDK: Resto.Front.Api.Editors(.Stubs), .Exceptions, .Extensions, .OperationContexts and .UI,
// written from the plug-in's callers only.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors
{
    /// <summary>Order edits collected here are applied by IOperationService.SubmitChanges.</summary>
    public interface IEditSession
    {
        bool HasChanges { get; }
        void AddOrderExternalData(string key, ExternalDataItem data, IOrder order);
        void SplitOrderCookingItem(decimal amount, IOrder order, IOrderProductItem item);
        void SetOpenPrice(decimal price, IOrderProductItem item, IOrder order);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrder order);
        void DeleteOrderItem(IOrder order, IOrderProductItem item);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>A cooking item as an edit session takes it; the stand-in's order product items are ones.</summary>
    public interface IOrderCookingItemStub
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>The plug-in imports this namespace and uses nothing from it.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.UI
{
    public enum ButtonWidth
    {
        Small,
        Double
    }

    /// <summary>Popups; the callers treat -1 (chooser), false, null as "cancelled".</summary>
    public interface IViewManager
    {
        int ShowChooserPopup(string title, IEnumerable<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = ButtonWidth.Small);
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);
        bool ShowYesNoPopup(string title, string message);
        bool ShowRetryCancelPopup(string title, string message, string retryButtonText, string cancelButtonText);
        bool? ShowRetryIgnoreCancelPopup(string title, string message, string retryButtonText, string ignoreButtonText, string cancelButtonText);
        InputDialogResult ShowInputDialog(string title, InputDialogTypes type, int? initialValue);

        /// <summary>The plug-in calls it as (title, "", true, int.MaxValue, false, false, null, null); the flags and the last two are passed through only.</summary>
        string ShowKeyboard(string title, string initialText, bool flag1, int maxLength, bool flag2, bool flag3, object arg7, object arg8);
    }

    public interface IReceiptPrinter
    {
    }
}
