using BriveRen.Client.Localization;
using BriveRen.Client.Models;
using BriveRen.Client.Resources;
using BriveRen.Shared.DTOs;
using BriveRen.Shared.Enums;

namespace BriveRen.Client;

public partial class LicenseManager : ILicenseManager, IDisposable
{
    /// <summary>
    /// Validates the specified license key asynchronously against the licensing backend and validates
    /// machine-specific access or payment state for the current product configuration.
    /// </summary>
    /// <remarks>
    /// A matching local license is returned without a network call while it has not expired.
    /// A valid server response is stored locally.
    /// </remarks>
    /// <param name="licenseKey">
    /// The license key to check. Must not be null, empty, or consist only of whitespace.
    /// </param>
    /// <returns>
    /// A task that returns <see cref="LicenseInfo"/> containing the product-specific validation result.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="licenseKey"/> is null.
    /// </exception>
    public async Task<LicenseInfo> CheckAsync(string licenseKey)
    {
        // Null, empty and whitespace keys all throw ArgumentNullException. This happens before the
        // try, so these errors are not traced.
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new ArgumentNullException(nameof(licenseKey));

        try
        {
            string machineCode = GetMachineCode();

            // Optimization: If we have a local valid license for this, return it to avoid network
            var local = GetLocalLicense();
            // A stored license for a different key is ignored, and the server is asked instead.
            if (local != null && local.LicenseKey == licenseKey)
            {
                // An expired SafeWin activation is reported invalid from local data alone, without
                // asking the server, even if ExpiresAt is still ahead.
                if (local.LicenseType == LicenseType.SafeWin &&
                    local.ActivationExpiresAt.HasValue &&
                    local.ActivationExpiresAt.Value < DateTime.UtcNow)
                {
                    return new LicenseInfo
                    {
                        LicenseKey = licenseKey,
                        LicenseType = LicenseType.SafeWin,
                        IsValid = false,
                        ExpiresAt = local.ExpiresAt,
                        ActivationExpiresAt = local.ActivationExpiresAt,
                        Features = local.Features,
                        IsHidden = local.IsHidden,
                        MachineCode = machineCode
                    };
                }

                // A stored license with no ExpiresAt is served indefinitely. Both dates are
                // compared with UtcNow, so they are treated as UTC.
                if (!local.ExpiresAt.HasValue || local.ExpiresAt.Value > DateTime.UtcNow)
                    return local;
            }

            ValidationResponse response = await apiClient
                .ValidateAsync(new ValidationRequest { LicenseKey = licenseKey, MachineCode = machineCode });

            var result = new LicenseInfo
            {
                LicenseKey = licenseKey,
                LicenseType = response.LicenseType,
                IsValid = response.IsValid,
                ExpiresAt = response.ExpiresAt,
                ActivationExpiresAt = response.ActivationExpiresAt,
                Features = response.Features,
                IsHidden = response.IsHidden,
                MachineCode = machineCode
            };

            // Only valid answers are stored. An invalid one leaves the previous record in place.
            if (response.IsValid)
            {
                PersistLocalLicense(licenseKey, machineCode, response);
            }

            return result;
        }
        catch (Exception ex)
        {
            OnLicenseError(string.Format(LicenseErrorTemplates.CheckLicenseFailed, ex.Message));
            // The exception is rethrown unchanged after tracing.
            throw;
        }
    }

    /// <summary>
    /// Starts a Zoho checkout session via API and polls until the result is completed.
    /// </summary>
    /// <param name="email">Customer email passed to the checkout.</param>
    /// <param name="customerName">Customer name passed to the checkout.</param>
    /// <param name="planId">Plan identifier passed to the checkout.</param>
    /// <param name="progress">Optional progress reporter for checkout lifecycle updates.</param>
    /// <param name="openCheckoutUrlAsync">Callback invoked with the checkout URL. Consumer app is responsible for opening it.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Checkout result.</returns>
    public async Task<SubscriptionResult> BuyLicenseAsync(
        string? email,
        string? customerName,
        string? planId,
        IProgress<string>? progress,
        Func<string, Task> openCheckoutUrlAsync,
        CancellationToken cancellationToken)
    {
        // AppId serves as the product code. Nothing is opened when creation fails or returns no
        // URL.
        CheckoutResponse createResponse = await CreateZohoCheckoutAsync(managerOptions.AppId, planId, email, customerName);

        if (!createResponse.Success || String.IsNullOrEmpty(createResponse.CheckoutUrl))
            return new SubscriptionResult { Success = false, Message = createResponse.Message ?? SubscriptionMessages.FailedToCreateCheckout };

        // Without a session the payment could not be followed: the page is not opened
        if (String.IsNullOrEmpty(createResponse.SessionId))
            return new SubscriptionResult { Success = false, Message = SubscriptionMessages.InvalidResponseMissingUrl };

        progress?.Report(SubscriptionMessages.OpeningCheckoutPage + createResponse.CheckoutUrl);
        // The caller opens the page, and polling starts only after this callback returns.
        await openCheckoutUrlAsync(createResponse.CheckoutUrl);

        progress?.Report(SubscriptionMessages.CheckoutWaitingStart);
        // The defaults apply: a poll every 5 s for up to 5 minutes. Cancellation surfaces as
        // OperationCanceledException rather than as a result.
        CheckoutResultResponse checkoutResult = await WaitForZohoCheckoutAsync(
            createResponse.SessionId,
            pollingInterval: null,
            maxWaitTime: null,
            progress: progress,
            cancellationToken: cancellationToken);

        if (!checkoutResult.Success || String.IsNullOrEmpty(checkoutResult.LicenseKey))
            return new SubscriptionResult { Success = false, Message = checkoutResult.Message ?? SubscriptionMessages.CheckoutResultNotSuccessful };

        progress?.Report(SubscriptionMessages.CheckoutStartingActivation);
        // If activation fails, LicenseKey is still returned, so the caller keeps the purchased
        // key.
        ActivationResult activationResult = await ActivateAsync(checkoutResult.LicenseKey);

        return new SubscriptionResult
        {
            Success = activationResult.Success,
            Message = activationResult.Success
                ? activationResult.Message
                : SubscriptionMessages.ActivationFailedPrefix + activationResult.Message,
            LicenseKey = checkoutResult.LicenseKey,
            Activation = activationResult
        };
    }

    /// <summary>
    /// Waits for Zoho checkout completion by polling the checkout result.
    /// </summary>
    /// <param name="sessionId">Checkout session id.</param>
    /// <param name="pollingInterval">Delay between checks. Defaults to 5 seconds.</param>
    /// <param name="maxWaitTime">Timeout for waiting. Defaults to 5 minutes.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Checkout result.</returns>
    public async Task<CheckoutResultResponse> WaitForZohoCheckoutAsync(
        string sessionId,
        TimeSpan? maxWaitTime = null,
        TimeSpan? pollingInterval = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // maxWaitTime comes before pollingInterval in the parameter list, so callers should pass
        // both by name. The deadline is fixed once, from the start of waiting.
        TimeSpan timeout = maxWaitTime ?? TimeSpan.FromMinutes(5);
        TimeSpan pollDelay = pollingInterval ?? TimeSpan.FromSeconds(5);
        DateTime deadline = DateTime.UtcNow + timeout;
        int pollCount = 0;

        // The deadline is checked only before each poll, so the last delay can run up to one
        // interval past it.
        while (DateTime.UtcNow < deadline)
        {
            // Cancellation is checked here and during the delay. Both throw outside the catch
            // below and end the wait.
            cancellationToken.ThrowIfCancellationRequested();
            pollCount++;

            try
            {
                CheckoutResultResponse result = await apiClient.GetZohoCheckoutResultAsync(sessionId);

                if (result.Success && !String.IsNullOrEmpty(result.LicenseKey))
                {
                    progress?.Report(SubscriptionMessages.ZohoCheckoutCompleted);
                    return result;
                }

                // A finished checkout that failed, or that succeeded without a key, is returned at
                // once instead of waiting out the deadline.
                if (!result.Pending)
                    return result;

                // Progress is reported every sixth poll. Elapsed time counts delays only: at 5 s
                // per poll, poll 6 reports 30 and poll 12 reports 60.
                if (pollCount % 6 == 0)
                {
                    double elapsedSeconds = pollCount * pollDelay.TotalSeconds;
                    progress?.Report(SubscriptionMessages.ZohoCheckoutWaitingPrefix
                        + elapsedSeconds.ToString(SubscriptionMessages.ZohoCheckoutElapsedFormat)
                        + SubscriptionMessages.ZohoCheckoutWaitingSuffix);
                }
            }
            catch (Exception ex)
            {
                // Poll failures are reported and retried until the deadline.
                progress?.Report(SubscriptionMessages.ZohoCheckoutPollErrorPrefix + ex.Message);
            }

            await Task.Delay(pollDelay, cancellationToken);
        }

        // Pending is false so that callers stop waiting on a timed-out session.
        return new CheckoutResultResponse { Success = false, Pending = false, Message = SubscriptionMessages.ZohoCheckoutTimedOut };
    }

    /// <summary>
    /// Waits for checkout completion by polling the checkout result.
    /// </summary>
    /// <param name="sessionId">Checkout session id.</param>
    /// <param name="pollingInterval">Delay between checks. Defaults to 5 seconds.</param>
    /// <param name="maxWaitTime">Timeout for waiting. Defaults to 5 minutes.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Checkout result.</returns>
    public async Task<CheckoutResultResponse> WaitForCheckoutAsync(
        string sessionId,
        TimeSpan? maxWaitTime = null,
        TimeSpan? pollingInterval = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This is the same loop as WaitForZohoCheckoutAsync, run against the session id from
        // CreateCheckoutSessionAsync.
        TimeSpan timeout = maxWaitTime ?? TimeSpan.FromMinutes(5);
        TimeSpan pollDelay = pollingInterval ?? TimeSpan.FromSeconds(5);
        DateTime deadline = DateTime.UtcNow + timeout;
        int pollCount = 0;

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            pollCount++;

            try
            {
                CheckoutResultResponse result = await apiClient.GetCheckoutResultAsync(sessionId);

                if (result.Success && !String.IsNullOrEmpty(result.LicenseKey))
                {
                    progress?.Report(SubscriptionMessages.CheckoutCompleted);
                    return result;
                }

                if (!result.Pending)
                    return result;

                if (pollCount % 6 == 0)
                {
                    double elapsedSeconds = pollCount * pollDelay.TotalSeconds;
                    progress?.Report(SubscriptionMessages.CheckoutWaitingPrefix
                        + elapsedSeconds.ToString(SubscriptionMessages.CheckoutElapsedFormat)
                        + SubscriptionMessages.CheckoutWaitingSuffix);
                }
            }
            catch (Exception ex)
            {
                progress?.Report(SubscriptionMessages.CheckoutPollErrorPrefix + ex.Message);
            }

            await Task.Delay(pollDelay, cancellationToken);
        }

        return new CheckoutResultResponse { Success = false, Pending = false, Message = SubscriptionMessages.CheckoutTimedOut };
    }
}
