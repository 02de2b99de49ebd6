/*
 * Wraps an ISandBoxService, exposed as a property, with sandbox operations. Creation and
 * duplication are async and return a string. Directory selection accepts either an installation or
 * a product id, with optional purpose text.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.Sandbox;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    public interface ISandBoxServiceUIWrapper
    {
        ISandBoxService SandBoxService { get; }

        Task<string> CreateSandboxAsync(Installation installation);

        Task<string> DuplicateSandbox(Installation sandbox);

        string SelectSandboxDirectory(Installation installation, string purpose = null);
        string SelectSandboxDirectory(IProductId productId, string purpose = null);
    }
}
