/*
 * Product edition choice; its values are implicit, so Unknown is zero.
 */
namespace BelroDor.Configuration
{
    public enum BelroDorProduct
    {
        Unknown,
        BelroDorForAzureDevOps,
        BelroDorForJira
    }
}
