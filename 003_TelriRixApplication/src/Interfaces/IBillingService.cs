/*
 * Declares billing operations for a user: opening a checkout session from a request, opening a
 * portal session, and handling a Stripe webhook given its raw JSON text and signature header.
 */
using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

public interface IBillingService
{
    Task<BillingActionResponseDto> CreateCheckoutSessionAsync(string userId, string email, BillingCheckoutRequestDto request, CancellationToken ct = default);
    Task<BillingActionResponseDto> CreatePortalSessionAsync(string userId, CancellationToken ct = default);
    Task ProcessStripeWebhookAsync(string json, string signatureHeader, CancellationToken ct = default);
}
