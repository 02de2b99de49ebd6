/*
 * Sort order with Ascending first, so it is the default value 0.
 */
namespace ELREVIA.Installer.WPF.Utils
{
  public enum Sorting
  {
      Ascending,
      Descending
  }
}
