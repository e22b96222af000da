// Stand-in of the POS plug-in API: the data that the POS hands the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public int? OrderNumber { get; set; }
        public bool IsRefund { get; set; }
    }

    public class CashRegisterChequeExtensions
    {
        public Guid? PastOrderId { get; set; }
        public int? PastOrderNumber { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class BeforeDoCheckActionResult
    {
    }

    public class PostResult
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        ICurrencySettings Currency { get; }
    }

    public interface ICurrencySettings
    {
        NumberFormatInfo FormatInfo { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    /// <summary>
    /// Only two kinds exist here; the API's PaymentTypeKind has more.
    /// </summary>
    public enum PaymentTypeKind
    {
        Cash,
        Card
    }

    public interface IPaymentType
    {
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IPastOrder
    {
        IEnumerable<IPastOrderPayment> Payments { get; }
    }

    public interface IPastOrderPayment
    {
        IPaymentType PaymentType { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    /// <summary>
    /// IUser declares no members here, where the API's user carries members such as a name.
    /// </summary>
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public class PaymentScreenUpdatedContext
    {
        public PaymentScreenUpdatedContext(IEnumerable<IPaymentItem> payments)
        {
            Payments = payments;
        }

        public IEnumerable<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    public class PaymentActionCancelledException : Exception
    {
    }
}
