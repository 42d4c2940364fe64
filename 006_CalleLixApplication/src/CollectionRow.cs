/*
 * Holds one collected payment: time, account, amount, payment method, description and user.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record CollectionRow(DateTime At, string Account, decimal Amount, PaymentMethod Method,
    string Description, string User);
