// Stand-in for the point-of-sale host's API (Brarovo.Front.Api): screens, dialogs and the view manager, as the plug-in calls them.
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.UI
{
    using Brarovo.Front.Api.Data.View;

    public enum ButtonWidth
    {
        Normal, Oridinal, Single, M, Medium, OneThird, WIDER, Huge
    }

    public interface IViewManager
    {
        void ShowOkPopup(string title, string message, string buttonText = null);
        void ShowClosePopup(string title, string message, string buttonText = null);
        void ShowErrorPopup(string message, object extra = null);
        bool ShowYesNoPopup(string title, string message, string yesText = null, string noText = null);
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = 0, object extra = null);
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = null, ButtonWidth buttonWidth = 0) where T : class;
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes types, int? initial = null);
        IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings);
        void ChangeProgressBarMessage(string message);
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum InputDialogTypes { Number, Card }

    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }
        public bool EnableBarcode { get; set; }
        public bool EnablePhone { get; set; }
        public string TabTitleBarcode { get; set; }
        public string TabTitlePhone { get; set; }
    }

    public interface IInputDialogResult { }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public NumberInputDialogResult(int number) { Number = number; }
        public int Number { get; }
    }

    public class PhoneInputDialogResult : IInputDialogResult
    {
        public PhoneInputDialogResult(string phoneNumber) { PhoneNumber = phoneNumber; }
        public string PhoneNumber { get; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) { Barcode = barcode; }
        public string Barcode { get; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2) { Track2 = track2; }
        public string Track2 { get; }
    }
}

namespace Brarovo.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>Names the licence module a plug-in needs. The stand-in host holds no licence for any module.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
        public EntityAlreadyInUseException() { }
    }

    public class EntityUsingException : Exception
    {
        public EntityUsingException(string message) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException() : base("Payment action cancelled") { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
        public PaymentActionFailedException(string message, bool flag) : base(message) { }
    }
}
