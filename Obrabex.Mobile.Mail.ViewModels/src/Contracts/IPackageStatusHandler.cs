/*
 * Revokes and re-activates a sent package for a list item.
 */
using System;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.ViewModels.Contracts
{
    public interface IPackageStatusHandler
    {
        Task RevokePackage(Guid mediaId);

        Task ActivatePackage(Guid mediaId);
    }
}
