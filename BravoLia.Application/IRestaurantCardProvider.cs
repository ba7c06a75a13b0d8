/*
 * Contract for one restaurant-card operator integration, identified by ProviderCode and
 * DisplayName. Every operation takes the operator's RestaurantCardOperator configuration as an
 * argument.
 */
using BravoLia.Core.Models;

namespace BravoLia.Application
{
    public interface IRestaurantCardProvider
    {
        string ProviderCode { get; }
        string DisplayName { get; }

        RestaurantCardPaymentResult ProcessPayment(RestaurantCardPaymentRequest request, RestaurantCardOperator config);
        CardVerificationResult VerifyCard(string barcodeOrCard, RestaurantCardOperator config);
        /// <summary>
        /// Cancel and refund both start from a recorded RestaurantCardTransaction and a reason;
        /// only refund takes an amount.
        /// </summary>
        RestaurantCardCancelResult CancelPayment(RestaurantCardTransaction tx, RestaurantCardOperator config, string reason);
        RestaurantCardRefundResult RefundPayment(RestaurantCardTransaction tx, RestaurantCardOperator config, decimal amount, string reason);
        ConnectionTestResult TestConnection(RestaurantCardOperator config);
    }
}
