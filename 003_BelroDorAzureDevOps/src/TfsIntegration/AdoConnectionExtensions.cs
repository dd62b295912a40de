/*
 * Narrows a generic remote connection or service provider to the Azure DevOps connection interface
 * with a type check, throwing a BelroDorException with a fixed message when the object does not
 * implement IAdoConnection.
 */
using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public static class AdoConnectionExtensions
    {
        public static IAdoConnection AsAdoConnection(this IRemoteConnection remoteConnection)
        {
            if (!(remoteConnection is IAdoConnection adoConnection))
                throw new BelroDorException("This operation is only available for Azure DevOps.");
            return adoConnection;
        }

        /// <summary>
        /// Same check as the IRemoteConnection overload, for callers holding only an
        /// ITfsServiceProvider; the object itself must also implement IAdoConnection.
        /// </summary>
        public static IAdoConnection AsAdoConnection(this ITfsServiceProvider remoteConnection)
        {
            if (!(remoteConnection is IAdoConnection adoConnection))
                throw new BelroDorException("This operation is only available for Azure DevOps.");
            return adoConnection;
        }
    }
}
