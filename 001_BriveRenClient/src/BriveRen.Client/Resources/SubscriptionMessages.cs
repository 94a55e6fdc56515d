/*
 * Fixed English texts reported through progress and results of the checkout flows, with a separate
 * set for Zoho waits.
 */
namespace BriveRen.Client.Resources;

/// <summary>Progress and result texts of the checkout flows.</summary>
public static class SubscriptionMessages
{
    public const string FailedToCreateCheckout = "Checkout unavailable.";
    /// <summary>
    /// Unlike the other texts, this one mentions Zoho and ends with a newline.
    /// </summary>
    public const string OpeningCheckoutPage = "Opening Zoho checkout...\n";
    public const string InvalidResponseMissingUrl = "Checkout session missing.";
    public const string CheckoutWaitingStart = "Waiting for Zoho payment confirmation...";
    public const string CheckoutResultNotSuccessful = "Payment not confirmed.";
    public const string CheckoutStartingActivation = "Payment confirmed. Activating license...";
    public const string ActivationFailedPrefix = "Activation failed: ";

    public const string CheckoutCompleted = "Payment confirmed.";
    /// <summary>
    /// The prefix opens a parenthesis that the suffix closes, with elapsed seconds between them. F0
    /// is the zero-decimal numeric format, so 42.7 seconds reads as Still waiting for payment (43
    /// s)...
    /// </summary>
    public const string CheckoutWaitingPrefix = "Still waiting for payment (";
    public const string CheckoutElapsedFormat = "F0";
    public const string CheckoutWaitingSuffix = " s)...";
    public const string CheckoutPollErrorPrefix = "Could not check the payment: ";
    public const string CheckoutTimedOut = "Timed out waiting for payment.";

    /// <summary>
    /// These are the Zoho counterparts of the texts above, with the same F0 format and the same
    /// suffix.
    /// </summary>
    public const string ZohoCheckoutCompleted = "Zoho payment confirmed.";
    public const string ZohoCheckoutWaitingPrefix = "Still waiting for Zoho payment (";
    public const string ZohoCheckoutElapsedFormat = "F0";
    public const string ZohoCheckoutWaitingSuffix = " s)...";
    public const string ZohoCheckoutPollErrorPrefix = "Could not check the Zoho payment: ";
    public const string ZohoCheckoutTimedOut = "Timed out waiting for Zoho payment.";
}
