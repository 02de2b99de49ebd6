/*
 * Offers a single async operation that builds a new installation plan from a
 * NewInstallationParameter.
 */
using ELREVIA.Installer.Services;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
  public interface INewInstallationService
  {
      Task CreateNewInstallationPlanAsync(NewInstallationParameter parameter);
  }
}
