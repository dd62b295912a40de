/*
 * Casts an IIntegrationServices to AdoIntegrationServices, throwing BelroDorException with
 * ExpectedIntegrationServiceIsNotAdo for any other implementation and for null.
 */
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps
{
    public static class AdoIntegrationServicesExtensions
    {
        public static AdoIntegrationServices AsAdo(this IIntegrationServices integrationServices)
        {
            if (integrationServices is not AdoIntegrationServices adoIntegrationServices)
                throw new BelroDorException(ErrorCode.ExpectedIntegrationServiceIsNotAdo, "The integration services is not an AdoIntegrationServices.");
            return adoIntegrationServices;
        }
    }
}
