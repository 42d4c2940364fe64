/*
 * Three campaign discount kinds: percent off, per-unit amount off, buy-X-pay-Y.
 */
namespace CalleLix.Domain;

public enum CampaignKind { PercentOff = 1, AmountOffPerUnit = 2, BuyXPayY = 3 }
